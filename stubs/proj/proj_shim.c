/*
 * Stand-in for proj.dll's PROJ.4 API (pj_init_plus, pj_transform, pj_free), which PROJ removed in version 8.
 * A small shim over the PROJ 9 API of Debian's libproj, with PROJ.4's meaning: a projection is made from a
 * "+proj=..." definition, and the angles of lat/long systems are in radians.
 */
#include <math.h>
#include <stdlib.h>
#include <string.h>
#include <proj.h>

typedef struct {
    PJ *crs;
    int latlong;
} projPJ_shim;

void *pj_init_plus(const char *definition)
{
    projPJ_shim *shim;
    char *text;
    PJ *crs;
    PJ_TYPE type;

    if (definition == NULL)
        return NULL;
    /* a PROJ.4 definition names a coordinate system: PROJ 9 needs to be told so */
    text = malloc(strlen(definition) + 16);
    if (text == NULL)
        return NULL;
    strcpy(text, definition);
    if (strstr(text, "+type=crs") == NULL)
        strcat(text, " +type=crs");
    /* "+init=epsg:4326" and the like, read as PROJ.4 read them */
    proj_context_use_proj4_init_rules(PJ_DEFAULT_CTX, 1);
    crs = proj_create(PJ_DEFAULT_CTX, text);
    free(text);
    if (crs == NULL)
        return NULL;

    shim = malloc(sizeof(projPJ_shim));
    if (shim == NULL) {
        proj_destroy(crs);
        return NULL;
    }
    type = proj_get_type(crs);
    if (type == PJ_TYPE_BOUND_CRS) {
        /* +towgs84 and the like bind a datum shift to the CRS: its source CRS tells whether it is lat/long */
        PJ *source = proj_get_source_crs(PJ_DEFAULT_CTX, crs);
        type = proj_get_type(source);
        proj_destroy(source);
    }
    shim->crs = crs;
    shim->latlong = type == PJ_TYPE_GEOGRAPHIC_2D_CRS || type == PJ_TYPE_GEOGRAPHIC_3D_CRS;
    return shim;
}

int pj_transform(void *source, void *destination, int point_count, int point_offset, double *x, double *y, double *z)
{
    projPJ_shim *src = source, *dst = destination;
    PJ *transformation, *normalized;
    size_t stride;
    long i;
    int error = 0;

    if (src == NULL || dst == NULL)
        return -1;
    if (point_offset == 0)
        point_offset = 1;
    stride = sizeof(double) * point_offset;

    transformation = proj_create_crs_to_crs_from_pj(PJ_DEFAULT_CTX, src->crs, dst->crs, NULL, NULL);
    if (transformation == NULL)
        return proj_context_errno(PJ_DEFAULT_CTX) ? -proj_context_errno(PJ_DEFAULT_CTX) : -1;
    /* PROJ.4's order: longitude/easting first */
    normalized = proj_normalize_for_visualization(PJ_DEFAULT_CTX, transformation);
    proj_destroy(transformation);
    if (normalized == NULL)
        return -1;

    if (src->latlong)
        for (i = 0; i < point_count; i++) {
            x[i * point_offset] = proj_todeg(x[i * point_offset]);
            y[i * point_offset] = proj_todeg(y[i * point_offset]);
        }

    if (proj_trans_generic(normalized, PJ_FWD, x, stride, point_count, y, stride, point_count,
                           z, z == NULL ? 0 : stride, z == NULL ? 0 : point_count, NULL, 0, 0) != (size_t)point_count
        || proj_errno(normalized) != 0)
        error = proj_errno(normalized) ? -proj_errno(normalized) : -1;

    if (dst->latlong)
        for (i = 0; i < point_count; i++) {
            if (x[i * point_offset] != HUGE_VAL)
                x[i * point_offset] = proj_torad(x[i * point_offset]);
            if (y[i * point_offset] != HUGE_VAL)
                y[i * point_offset] = proj_torad(y[i * point_offset]);
        }

    proj_destroy(normalized);
    return error;
}

void pj_free(void *projection)
{
    projPJ_shim *shim = projection;

    if (shim == NULL)
        return;
    proj_destroy(shim->crs);
    free(shim);
}
