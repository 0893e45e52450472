/*
 * Stand-in for picard.dll, the maker's routing engine, which cannot be had.
 * A plain engine: an in-memory graph of vertices and edges (with their attributes, size restrictions and
 * turn restrictions) that is created, saved to and loaded from a file, edited, and searched with a plain
 * Dijkstra search for the best route (algorithmAStar) and for the edges within reach (algorithmRange).
 * Every call leaves its status for PC_get_status (200 = OK).
 */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    int error;
    int error2;
    char *description;
} StatusInfo;

#pragma pack(push, 1)
typedef struct {
    uint16_t flags;
    uint16_t width;   /* cm */
    uint16_t height;  /* cm */
    uint16_t weight;  /* centa kg */
    uint8_t avg_speed[8];
    float consumption[8];
} VirtualCar;

typedef struct {
    uint32_t edgeId;
    uint32_t startVertexId;
    uint32_t endVertexId;
    double length;
    double cost;
    double totalLength;
} RouteItem;

typedef struct {
    uint32_t count;
    uint32_t *ids;
} GraphComponent;
#pragma pack(pop)

#define RESULT_OK 200
#define RESULT_BAD_REQUEST 400
#define RESULT_NOT_FOUND 404
#define RESULT_INTERNAL_ERROR 500

/* edge flags (EdgeFlagsEnum) */
#define RESTRICTIONS 2
#define POSITIVE 4
#define NEGATIVE 8
#define ACCESS_MASK 0x7F00

/* optimization types (OptimizationTypeEnum) */
#define FASTEST 4
#define CHEAPEST 8

typedef struct {
    uint32_t id;
    int x, y;
    int removed;
} Vertex;

typedef struct {
    uint32_t id, start, end;
    uint8_t category;
    float weight;
    int16_t flags;
    uint8_t speedLimit;
    uint32_t routeNameId;
    int16_t maxWidth, maxHeight, maxWeight;
    int removed;
} Edge;

typedef struct {
    uint32_t edge, restrictedEdge;
} Turn;

typedef struct {
    Vertex *vertices;
    uint32_t vertexCount;
    Edge *edges;
    uint32_t edgeCount;
    Turn *turns;
    uint32_t turnCount;
    int editable;
} Graph;

static StatusInfo lastStatus = { RESULT_OK, 0, NULL };
static char message[256];

static void setStatus(int error, const char *description)
{
    lastStatus.error = error;
    lastStatus.error2 = 0;
    lastStatus.description = NULL;
    if (description != NULL) {
        snprintf(message, sizeof(message), "%s", description);
        lastStatus.description = message;
    }
}

StatusInfo PC_get_status(void)
{
    return lastStatus;
}

Graph *PC_new_graph(void)
{
    Graph *graph = calloc(1, sizeof(Graph));
    if (graph == NULL)
        setStatus(RESULT_INTERNAL_ERROR, "out of memory");
    else {
        graph->editable = 1;
        setStatus(RESULT_OK, NULL);
    }
    return graph;
}

void PC_graph_free(Graph *graph)
{
    if (graph == NULL)
        return;
    free(graph->vertices);
    free(graph->edges);
    free(graph->turns);
    free(graph);
    setStatus(RESULT_OK, NULL);
}

static Vertex *vertexById(Graph *graph, uint32_t id)
{
    if (id == 0 || id > graph->vertexCount || graph->vertices[id - 1].removed)
        return NULL;
    return &graph->vertices[id - 1];
}

static Edge *edgeById(Graph *graph, uint32_t id)
{
    uint32_t i;
    for (i = 0; i < graph->edgeCount; i++)
        if (graph->edges[i].id == id && !graph->edges[i].removed)
            return &graph->edges[i];
    return NULL;
}

static int canEdit(Graph *graph)
{
    if (graph == NULL) {
        setStatus(RESULT_BAD_REQUEST, "no graph");
        return 0;
    }
    if (!graph->editable) {
        setStatus(RESULT_BAD_REQUEST, "graph is read only");
        return 0;
    }
    return 1;
}

/* file: "PCRD", counts, then the arrays */
int PC_save_graph(Graph *graph, const char *path)
{
    FILE *file;
    int ok;
    if (graph == NULL || path == NULL) {
        setStatus(RESULT_BAD_REQUEST, "no graph or path");
        return -1;
    }
    file = fopen(path, "wb");
    if (file == NULL) {
        setStatus(RESULT_INTERNAL_ERROR, "cannot write the graph file");
        return -1;
    }
    ok = fwrite("PCRD", 4, 1, file) == 1
        && fwrite(&graph->vertexCount, sizeof(uint32_t), 1, file) == 1
        && fwrite(&graph->edgeCount, sizeof(uint32_t), 1, file) == 1
        && fwrite(&graph->turnCount, sizeof(uint32_t), 1, file) == 1
        && fwrite(graph->vertices, sizeof(Vertex), graph->vertexCount, file) == graph->vertexCount
        && fwrite(graph->edges, sizeof(Edge), graph->edgeCount, file) == graph->edgeCount
        && fwrite(graph->turns, sizeof(Turn), graph->turnCount, file) == graph->turnCount;
    ok = fclose(file) == 0 && ok;
    if (!ok) {
        setStatus(RESULT_INTERNAL_ERROR, "cannot write the graph file");
        return -1;
    }
    setStatus(RESULT_OK, NULL);
    return 0;
}

Graph *PC_load_graph(const char *path, int editMode)
{
    FILE *file;
    char magic[4];
    Graph *graph;
    int ok;
    if (path == NULL || (file = fopen(path, "rb")) == NULL) {
        setStatus(RESULT_NOT_FOUND, "cannot open the graph file");
        return NULL;
    }
    graph = calloc(1, sizeof(Graph));
    ok = graph != NULL && fread(magic, 4, 1, file) == 1 && memcmp(magic, "PCRD", 4) == 0
        && fread(&graph->vertexCount, sizeof(uint32_t), 1, file) == 1
        && fread(&graph->edgeCount, sizeof(uint32_t), 1, file) == 1
        && fread(&graph->turnCount, sizeof(uint32_t), 1, file) == 1;
    if (ok) {
        graph->vertices = malloc(sizeof(Vertex) * (graph->vertexCount + 1));
        graph->edges = malloc(sizeof(Edge) * (graph->edgeCount + 1));
        graph->turns = malloc(sizeof(Turn) * (graph->turnCount + 1));
        ok = graph->vertices != NULL && graph->edges != NULL && graph->turns != NULL
            && fread(graph->vertices, sizeof(Vertex), graph->vertexCount, file) == graph->vertexCount
            && fread(graph->edges, sizeof(Edge), graph->edgeCount, file) == graph->edgeCount
            && fread(graph->turns, sizeof(Turn), graph->turnCount, file) == graph->turnCount;
    }
    fclose(file);
    if (!ok) {
        PC_graph_free(graph);
        setStatus(RESULT_BAD_REQUEST, "not a graph file");
        return NULL;
    }
    graph->editable = editMode != 0;
    setStatus(RESULT_OK, NULL);
    return graph;
}

uint32_t PC_get_vertex(Graph *graph, int x, int y)
{
    uint32_t i;
    if (graph != NULL)
        for (i = 0; i < graph->vertexCount; i++)
            if (!graph->vertices[i].removed && graph->vertices[i].x == x && graph->vertices[i].y == y) {
                setStatus(RESULT_OK, NULL);
                return graph->vertices[i].id;
            }
    setStatus(RESULT_NOT_FOUND, "no vertex at the coordinates");
    return 0;
}

uint32_t PC_add_vertex(Graph *graph, int x, int y)
{
    uint32_t id;
    Vertex *vertices;
    if (!canEdit(graph))
        return 0;
    id = PC_get_vertex(graph, x, y);
    if (id != 0)
        return id;
    vertices = realloc(graph->vertices, sizeof(Vertex) * (graph->vertexCount + 1));
    if (vertices == NULL) {
        setStatus(RESULT_INTERNAL_ERROR, "out of memory");
        return 0;
    }
    graph->vertices = vertices;
    id = ++graph->vertexCount;
    vertices[id - 1].id = id;
    vertices[id - 1].x = x;
    vertices[id - 1].y = y;
    vertices[id - 1].removed = 0;
    setStatus(RESULT_OK, NULL);
    return id;
}

void PC_rem_edge(Graph *graph, uint32_t id)
{
    Edge *edge;
    if (!canEdit(graph))
        return;
    edge = edgeById(graph, id);
    if (edge == NULL) {
        setStatus(RESULT_NOT_FOUND, "no such edge");
        return;
    }
    edge->removed = 1;
    setStatus(RESULT_OK, NULL);
}

void PC_rem_vertex(Graph *graph, uint32_t id)
{
    uint32_t i;
    Vertex *vertex;
    if (!canEdit(graph))
        return;
    vertex = vertexById(graph, id);
    if (vertex == NULL) {
        setStatus(RESULT_NOT_FOUND, "no such vertex");
        return;
    }
    for (i = 0; i < graph->edgeCount; i++)
        if (graph->edges[i].start == id || graph->edges[i].end == id)
            graph->edges[i].removed = 1;
    vertex->removed = 1;
    setStatus(RESULT_OK, NULL);
}

uint32_t PC_add_edge(Graph *graph, uint32_t start, uint32_t end, uint32_t id, uint8_t category, float weight,
                     int16_t flags, uint8_t speedLimit, uint32_t routeNameId)
{
    Edge *edges, *edge;
    if (!canEdit(graph))
        return 0;
    if (vertexById(graph, start) == NULL || vertexById(graph, end) == NULL) {
        setStatus(RESULT_NOT_FOUND, "no such vertex");
        return 0;
    }
    if (id == 0 || edgeById(graph, id) != NULL) {
        setStatus(RESULT_BAD_REQUEST, "edge id is 0 or used");
        return 0;
    }
    edges = realloc(graph->edges, sizeof(Edge) * (graph->edgeCount + 1));
    if (edges == NULL) {
        setStatus(RESULT_INTERNAL_ERROR, "out of memory");
        return 0;
    }
    graph->edges = edges;
    edge = &edges[graph->edgeCount++];
    memset(edge, 0, sizeof(Edge));
    edge->id = id;
    edge->start = start;
    edge->end = end;
    edge->category = category;
    edge->weight = weight;
    edge->flags = flags;
    edge->speedLimit = speedLimit;
    edge->routeNameId = routeNameId;
    setStatus(RESULT_OK, NULL);
    return id;
}

uint32_t PC_add_edge_by_coords(Graph *graph, int sx, int sy, int ex, int ey, uint32_t id, uint8_t category, float weight,
                               int16_t flags, uint8_t speedLimit, uint32_t routeNameId)
{
    uint32_t start = PC_add_vertex(graph, sx, sy);
    uint32_t end = start == 0 ? 0 : PC_add_vertex(graph, ex, ey);
    if (end == 0)
        return 0;
    return PC_add_edge(graph, start, end, id, category, weight, flags, speedLimit, routeNameId);
}

uint32_t PC_get_edge_attr(Graph *graph, uint32_t id, uint8_t *category, float *weight, int16_t *flags,
                          uint8_t *speedLimit, uint32_t *routeNameId)
{
    Edge *edge = graph == NULL ? NULL : edgeById(graph, id);
    if (edge == NULL) {
        setStatus(RESULT_NOT_FOUND, "no such edge");
        return 0;
    }
    *category = edge->category;
    *weight = edge->weight;
    *flags = edge->flags;
    *speedLimit = edge->speedLimit;
    *routeNameId = edge->routeNameId;
    setStatus(RESULT_OK, NULL);
    return id;
}

/* setMask: 1 category, 2 weight, 4 flags, 8 speed limit, 16 route name */
uint32_t PC_set_edge_attr(Graph *graph, uint32_t id, uint8_t category, float weight, int16_t flags, uint8_t speedLimit,
                          uint32_t routeNameId, uint8_t setMask)
{
    Edge *edge;
    if (!canEdit(graph))
        return 0;
    edge = edgeById(graph, id);
    if (edge == NULL) {
        setStatus(RESULT_NOT_FOUND, "no such edge");
        return 0;
    }
    if (setMask & 1) edge->category = category;
    if (setMask & 2) edge->weight = weight;
    if (setMask & 4) edge->flags = (int16_t)((flags & ~RESTRICTIONS) | (edge->flags & RESTRICTIONS));
    if (setMask & 8) edge->speedLimit = speedLimit;
    if (setMask & 16) edge->routeNameId = routeNameId;
    setStatus(RESULT_OK, NULL);
    return id;
}

uint32_t PC_add_restriction(Graph *graph, uint32_t id, int16_t maxWidth, int16_t maxHeight, int16_t maxWeight)
{
    Edge *edge;
    if (!canEdit(graph))
        return 0;
    edge = edgeById(graph, id);
    if (edge == NULL) {
        setStatus(RESULT_NOT_FOUND, "no such edge");
        return 0;
    }
    edge->maxWidth = maxWidth;
    edge->maxHeight = maxHeight;
    edge->maxWeight = maxWeight;
    edge->flags |= RESTRICTIONS;
    setStatus(RESULT_OK, NULL);
    return id;
}

uint32_t PC_rem_restriction(Graph *graph, uint32_t id)
{
    Edge *edge;
    if (!canEdit(graph))
        return 0;
    edge = edgeById(graph, id);
    if (edge == NULL || !(edge->flags & RESTRICTIONS)) {
        setStatus(RESULT_NOT_FOUND, "no restriction on the edge");
        return 0;
    }
    edge->maxWidth = edge->maxHeight = edge->maxWeight = 0;
    edge->flags &= ~RESTRICTIONS;
    setStatus(RESULT_OK, NULL);
    return id;
}

static int findTurn(Graph *graph, uint32_t edge, uint32_t restrictedEdge)
{
    uint32_t i;
    for (i = 0; i < graph->turnCount; i++)
        if (graph->turns[i].edge == edge && graph->turns[i].restrictedEdge == restrictedEdge)
            return (int)i;
    return -1;
}

uint32_t PC_add_restricted_edge(Graph *graph, uint32_t edge, uint32_t restrictedEdge)
{
    Turn *turns;
    if (!canEdit(graph))
        return 0;
    if (edgeById(graph, edge) == NULL || edgeById(graph, restrictedEdge) == NULL) {
        setStatus(RESULT_NOT_FOUND, "no such edge");
        return 0;
    }
    if (findTurn(graph, edge, restrictedEdge) < 0) {
        turns = realloc(graph->turns, sizeof(Turn) * (graph->turnCount + 1));
        if (turns == NULL) {
            setStatus(RESULT_INTERNAL_ERROR, "out of memory");
            return 0;
        }
        graph->turns = turns;
        turns[graph->turnCount].edge = edge;
        turns[graph->turnCount++].restrictedEdge = restrictedEdge;
    }
    setStatus(RESULT_OK, NULL);
    return edge;
}

uint32_t PC_rem_restricted_edge(Graph *graph, uint32_t edge, uint32_t restrictedEdge)
{
    int index;
    if (!canEdit(graph))
        return 0;
    index = findTurn(graph, edge, restrictedEdge);
    if (index < 0) {
        setStatus(RESULT_NOT_FOUND, "no such turn restriction");
        return 0;
    }
    graph->turns[index] = graph->turns[--graph->turnCount];
    setStatus(RESULT_OK, NULL);
    return edge;
}

int PC_get_edges_by_coords(Graph *graph, int x, int y, uint32_t **ids)
{
    uint32_t vertex, i;
    int count = 0;
    *ids = NULL;
    if (graph == NULL) {
        setStatus(RESULT_BAD_REQUEST, "no graph");
        return -1;
    }
    vertex = PC_get_vertex(graph, x, y);
    if (vertex == 0) {
        setStatus(RESULT_OK, NULL);
        return 0;
    }
    *ids = malloc(sizeof(uint32_t) * (graph->edgeCount + 1));
    for (i = 0; i < graph->edgeCount; i++)
        if (!graph->edges[i].removed && (graph->edges[i].start == vertex || graph->edges[i].end == vertex))
            (*ids)[count++] = graph->edges[i].id;
    setStatus(RESULT_OK, NULL);
    return count;
}

int PC_free_id_array(uint32_t *ids)
{
    free(ids);
    return 0;
}

/* --- search --- */

static double edgeLength(Graph *graph, Edge *edge)
{
    Vertex *a = &graph->vertices[edge->start - 1], *b = &graph->vertices[edge->end - 1];
    return hypot((double)b->x - a->x, (double)b->y - a->y);
}

static int passable(Edge *edge, const VirtualCar *car)
{
    if ((edge->flags & ACCESS_MASK) && car != NULL && (car->flags & ACCESS_MASK) && !(edge->flags & car->flags & ACCESS_MASK))
        return 0;
    if ((edge->flags & RESTRICTIONS) && car != NULL
        && ((edge->maxWidth > 0 && car->width > edge->maxWidth)
            || (edge->maxHeight > 0 && car->height > edge->maxHeight)
            || (edge->maxWeight > 0 && car->weight > edge->maxWeight)))
        return 0;
    return 1;
}

static double edgeCost(Edge *edge, double length, const VirtualCar *car, int optimization, float coef)
{
    double cost = length;
    int category = edge->category & 7;
    if (optimization == FASTEST) {
        double speed = edge->speedLimit > 0 ? edge->speedLimit : (car != NULL && car->avg_speed[category] > 0 ? car->avg_speed[category] : 50);
        cost = length / speed;
    } else if (optimization == CHEAPEST && car != NULL && car->consumption[category] > 0)
        cost = length * car->consumption[category];
    if (edge->weight > 0)
        cost *= edge->weight;
    return coef > 0 ? cost * coef : cost;
}

typedef struct {
    double cost;
    double length;
    uint32_t vertex;    /* the vertex the label reaches */
    uint32_t viaEdge;   /* index + 1 of the edge the vertex is reached by, 0 at the start */
    uint32_t previous;  /* the label it is reached from */
    int done;
} Label;

/* labels: 0 at the start, then 2 an edge, one for each direction (to its end, to its start), so that a turn
   restriction is checked against the edge a route really comes by */
#define LABEL_COUNT(graph) (2 * (graph)->edgeCount + 1)

/* Dijkstra over the edges from start; stops at end (when not 0) or beyond maxLength (when > 0) */
static Label *search(Graph *graph, uint32_t start, uint32_t end, const VirtualCar *car, int optimization, float coef,
                     double maxLength, int ignoreDirections)
{
    uint32_t i, l;
    Label *labels = calloc(LABEL_COUNT(graph), sizeof(Label));
    if (labels == NULL)
        return NULL;
    for (l = 0; l < LABEL_COUNT(graph); l++)
        labels[l].cost = INFINITY;
    labels[0].cost = 0;
    labels[0].vertex = start;

    for (;;) {
        uint32_t best = LABEL_COUNT(graph), vertex;
        for (l = 0; l < LABEL_COUNT(graph); l++)
            if (!labels[l].done && labels[l].cost < INFINITY && (best == LABEL_COUNT(graph) || labels[l].cost < labels[best].cost))
                best = l;
        if (best == LABEL_COUNT(graph) || labels[best].vertex == end)
            break;
        labels[best].done = 1;
        vertex = labels[best].vertex;
        for (i = 0; i < graph->edgeCount; i++) {
            Edge *edge = &graph->edges[i];
            int forward = edge->start == vertex, backward = edge->end == vertex;
            uint32_t next;
            double length, cost;
            if (edge->removed || !(forward || backward) || !passable(edge, car))
                continue;
            if (!ignoreDirections) {
                int oneWayForward = (edge->flags & POSITIVE) && !(edge->flags & NEGATIVE);
                int oneWayBackward = (edge->flags & NEGATIVE) && !(edge->flags & POSITIVE);
                if (oneWayForward)
                    backward = 0;
                if (oneWayBackward)
                    forward = 0;
                if (!forward && !backward)
                    continue;
            }
            if (labels[best].viaEdge != 0 && findTurn(graph, graph->edges[labels[best].viaEdge - 1].id, edge->id) >= 0)
                continue;
            if (graph->vertices[(forward ? edge->end : edge->start) - 1].removed)
                continue;
            length = edgeLength(graph, edge);
            if (maxLength > 0 && labels[best].length + length > maxLength)
                continue;
            cost = labels[best].cost + edgeCost(edge, length, car, optimization, coef);
            next = 2 * i + (forward ? 1 : 2);
            if (cost < labels[next].cost) {
                labels[next].cost = cost;
                labels[next].length = labels[best].length + length;
                labels[next].vertex = forward ? edge->end : edge->start;
                labels[next].viaEdge = i + 1;
                labels[next].previous = best;
            }
        }
    }
    return labels;
}

/* the cheapest label that reaches vertex by an edge, LABEL_COUNT when none does */
static uint32_t bestLabel(Graph *graph, Label *labels, uint32_t vertex)
{
    uint32_t l, best = LABEL_COUNT(graph);
    for (l = 1; l < LABEL_COUNT(graph); l++)
        if (labels[l].vertex == vertex && labels[l].cost < INFINITY && (best == LABEL_COUNT(graph) || labels[l].cost < labels[best].cost))
            best = l;
    return best;
}

static void fillItem(Graph *graph, Label *labels, uint32_t label, RouteItem *item)
{
    Label *previous = &labels[labels[label].previous];
    item->edgeId = graph->edges[labels[label].viaEdge - 1].id;
    item->startVertexId = previous->vertex;
    item->endVertexId = labels[label].vertex;
    item->length = labels[label].length - previous->length;
    item->cost = labels[label].cost - previous->cost;
    item->totalLength = labels[label].length;
}

int PC_alg_astar(Graph *graph, uint32_t start, uint32_t end, const VirtualCar *car, int optimization, float coef,
                 RouteItem **items, double *length, int ignoreDirections)
{
    Label *labels;
    uint32_t l, last;
    int count = 0, i;
    *items = NULL;
    *length = 0;
    if (graph == NULL || vertexById(graph, start) == NULL || vertexById(graph, end) == NULL) {
        setStatus(RESULT_BAD_REQUEST, "no such start or end vertex");
        return -1;
    }
    labels = search(graph, start, end, car, optimization, coef, 0, ignoreDirections);
    if (labels == NULL) {
        setStatus(RESULT_INTERNAL_ERROR, "out of memory");
        return -1;
    }
    last = start == end ? LABEL_COUNT(graph) : bestLabel(graph, labels, end);
    if (last < LABEL_COUNT(graph)) {
        for (l = last; l != 0; l = labels[l].previous)
            count++;
        *items = malloc(sizeof(RouteItem) * (count + 1));
        for (l = last, i = count - 1; i >= 0; i--, l = labels[l].previous)
            fillItem(graph, labels, l, &(*items)[i]);
        *length = labels[last].length;
    }
    free(labels);
    setStatus(RESULT_OK, count == 0 ? "route not found" : NULL);
    return count;
}

int PC_alg_range(Graph *graph, uint32_t start, const VirtualCar *car, RouteItem **items, float maxLength, int ignoreDirections)
{
    Label *labels;
    uint32_t v;
    int count = 0;
    *items = NULL;
    if (graph == NULL || vertexById(graph, start) == NULL) {
        setStatus(RESULT_BAD_REQUEST, "no such start vertex");
        return -1;
    }
    labels = search(graph, start, 0, car, 0, 1, maxLength, ignoreDirections);
    if (labels == NULL) {
        setStatus(RESULT_INTERNAL_ERROR, "out of memory");
        return -1;
    }
    *items = malloc(sizeof(RouteItem) * (graph->vertexCount + 1));
    for (v = 1; v <= graph->vertexCount; v++)
        if (v != start && bestLabel(graph, labels, v) < LABEL_COUNT(graph))
            fillItem(graph, labels, bestLabel(graph, labels, v), &(*items)[count++]);
    free(labels);
    setStatus(RESULT_OK, NULL);
    return count;
}

void PC_free_route_items(RouteItem *items)
{
    free(items);
}

/* connected components, as the wrapper reads them: *components points to an array of pointers to components */
int PC_alg_components(Graph *graph, GraphComponent ****components)
{
    uint32_t *component, v, i, count = 0;
    int changed;
    GraphComponent **list;
    *components = NULL;
    if (graph == NULL || graph->vertexCount == 0) {
        setStatus(RESULT_BAD_REQUEST, "no graph or an empty one");
        return -1;
    }
    component = calloc(graph->vertexCount + 1, sizeof(uint32_t));
    for (v = 1; v <= graph->vertexCount; v++) {
        if (component[v] != 0 || graph->vertices[v - 1].removed)
            continue;
        component[v] = ++count;
        do {
            changed = 0;
            for (i = 0; i < graph->edgeCount; i++) {
                Edge *edge = &graph->edges[i];
                if (edge->removed)
                    continue;
                if (component[edge->start] == count && component[edge->end] == 0)
                    component[edge->end] = count, changed = 1;
                if (component[edge->end] == count && component[edge->start] == 0)
                    component[edge->start] = count, changed = 1;
            }
        } while (changed);
    }
    list = malloc(sizeof(GraphComponent *) * count);
    for (i = 0; i < count; i++) {
        list[i] = calloc(1, sizeof(GraphComponent));
        list[i]->ids = malloc(sizeof(uint32_t) * graph->vertexCount);
        for (v = 1; v <= graph->vertexCount; v++)
            if (component[v] == i + 1)
                list[i]->ids[list[i]->count++] = v;
    }
    free(component);
    *components = malloc(sizeof(GraphComponent **));
    **components = list;
    setStatus(RESULT_OK, NULL);
    return (int)count;
}

void PC_free_components(GraphComponent ***components, int count)
{
    int i;
    if (components == NULL)
        return;
    for (i = 0; i < count; i++) {
        free((*components)[i]->ids);
        free((*components)[i]);
    }
    free(*components);
    free(components);
}

/* merges graph b into graph a (vertices by their coordinates, edges by their ids) and saves it as dest */
int PC_merge_graphs(const char *pathA, const char *pathB, const char *pathDest, char *progress)
{
    Graph *a, *b;
    uint32_t i;
    int result;
    if (progress != NULL)
        snprintf(progress, 255, "loading");
    a = PC_load_graph(pathA, 1);
    if (a == NULL)
        return -1;
    b = PC_load_graph(pathB, 0);
    if (b == NULL) {
        PC_graph_free(a);
        setStatus(RESULT_NOT_FOUND, "cannot open the second graph file");
        return -1;
    }
    if (progress != NULL)
        snprintf(progress, 255, "merging");
    for (i = 0; i < b->edgeCount; i++) {
        Edge *edge = &b->edges[i];
        Vertex *start = &b->vertices[edge->start - 1], *end = &b->vertices[edge->end - 1];
        uint32_t id;
        if (edge->removed || edgeById(a, edge->id) != NULL)
            continue;
        id = PC_add_edge_by_coords(a, start->x, start->y, end->x, end->y, edge->id, edge->category, edge->weight,
                                   (int16_t)(edge->flags & ~RESTRICTIONS), edge->speedLimit, edge->routeNameId);
        if (id != 0 && (edge->flags & RESTRICTIONS))
            PC_add_restriction(a, id, edge->maxWidth, edge->maxHeight, edge->maxWeight);
    }
    for (i = 0; i < b->turnCount; i++)
        PC_add_restricted_edge(a, b->turns[i].edge, b->turns[i].restrictedEdge);
    if (progress != NULL)
        snprintf(progress, 255, "saving");
    result = PC_save_graph(a, pathDest);
    PC_graph_free(a);
    PC_graph_free(b);
    if (result == 0 && progress != NULL)
        snprintf(progress, 255, "done");
    setStatus(result == 0 ? RESULT_OK : RESULT_INTERNAL_ERROR, result == 0 ? NULL : "cannot save the merged graph");
    return result;
}
