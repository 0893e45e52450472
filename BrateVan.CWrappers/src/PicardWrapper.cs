/*
 * Wraps the native picard.dll graph library: creating, loading, saving and freeing graphs, editing
 * vertices, edges and restrictions, and running route, range and component searches. Native graphs
 * are IntPtr handles that the caller holds and passes into each call, and closeGraph frees one.
 * Most public methods hold a process-wide static mutex around the native call and, on a native
 * failure, read PC_get_status and wrap it in a StatusInfoManaged; caught managed exceptions become
 * INTERNAL_ERROR results. The restriction methods, algorithmComponents and getEdgesByCoords call
 * the library without the mutex. Native result arrays are copied into managed arrays and then
 * handed back to the library's free functions.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using BrateVan.Structs;

namespace BrateVan.CWrappers
{
	public class PicardWrapper
	{
		// status message
		public delegate void StatusMessageDelegate(string statusMessage);
		/// <summary>
		/// Backing delegate for OnStatusMessageChange; checkStatus invokes it from timer callbacks
		/// while mergeGraphs runs.
		/// </summary>
		private StatusMessageDelegate statusMessageChanged;
		/// <summary>
		/// Add and remove lock the instance, so a subscribe on one thread cannot race with another
		/// subscribe or unsubscribe.
		/// </summary>
		public event StatusMessageDelegate OnStatusMessageChange
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				statusMessageChanged += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				statusMessageChanged -= value;
			}
		}

		/// <summary>
		/// 255-byte unmanaged buffer passed to PC_merge_graphs and read as an ANSI string by
		/// checkStatus; it lives as long as the instance and is freed by the finalizer.
		/// </summary>
		IntPtr pMessage = Marshal.AllocCoTaskMem(255);
		/// <summary>
		/// Static, so this one mutex serializes native calls across every PicardWrapper instance in
		/// the process.
		/// </summary>
		static Mutex mutex = new Mutex();

		/// <summary>
		/// Installs defaultWeightFunction, which returns the weight unchanged, as the initial
		/// weightFunction.
		/// </summary>
		public PicardWrapper()
		{
			this.weightFunction = new WeightFunctionDelegate(this.defaultWeightFunction);
		}

		/// <summary>
		/// Frees the message buffer when the garbage collector finalizes the wrapper.
		/// </summary>
		~PicardWrapper()
		{
			Marshal.FreeCoTaskMem(pMessage);
		}

		/// <summary>
		/// Returns the library's last status record; the wrappers call it right after a native
		/// failure, while still holding the mutex where they take one.
		/// </summary>
		[DllImport("picard.dll")]
		private static extern StatusInfo PC_get_status();

		[DllImport("picard.dll")]
		private static extern IntPtr PC_new_graph();

		/// <summary>
		/// Creates an empty native graph; a zero handle from PC_new_graph means failure and the
		/// native status is returned, otherwise RESULT_OK with the new handle in graphHandle.
		/// </summary>
		public StatusInfoManaged createNewGraph(out IntPtr graphHandle)
		{
			graphHandle = IntPtr.Zero;

			mutex.WaitOne();

			try
			{
				graphHandle = PC_new_graph();

				if (graphHandle == IntPtr.Zero)
				{
					mutex.ReleaseMutex();
					return new StatusInfoManaged(PC_get_status());
				}
				else
				{
					mutex.ReleaseMutex();
					return new StatusInfoManaged(StatusInfoManaged.RESULT_OK);
				}
			}
			catch (Exception e)
			{
				mutex.ReleaseMutex();
				return new StatusInfoManaged(StatusInfoManaged.INTERNAL_ERROR, e.Message);
			}
		}

		[DllImport("picard.dll")]
		private static extern unsafe IntPtr PC_load_graph(char* path, int edit_mode);

		/// <summary>
		/// Opens a graph file read-only by forwarding GraphMode.READ_ONLY (0) as the edit mode.
		/// </summary>
		public StatusInfoManaged openGraph(string graphFileName, out IntPtr graphHandle)
		{
			return openGraph(graphFileName, GraphMode.READ_ONLY, out graphHandle);
		}

		/// <summary>
		/// Copies the file name to an ANSI string in unmanaged memory, passes it with the mode cast
		/// to int, and frees the copy right after the call, before the handle is checked. A zero
		/// handle means the load failed, and the native status is reported.
		/// </summary>
		public unsafe StatusInfoManaged openGraph(string graphFileName, GraphMode graphMode, out IntPtr graphHandle)
		{
			mutex.WaitOne();
			graphHandle = IntPtr.Zero;

			try
			{
				IntPtr path = Marshal.StringToCoTaskMemAnsi(graphFileName);
				graphHandle = PC_load_graph((char*)path, (int)graphMode);
				Marshal.FreeCoTaskMem(path);

				if (graphHandle == IntPtr.Zero)
				{
					mutex.ReleaseMutex();
					return new StatusInfoManaged(PC_get_status());
				}
				else
				{
					mutex.ReleaseMutex();
					return new StatusInfoManaged(StatusInfoManaged.RESULT_OK);
				}
			}
			catch (Exception e)
			{
				mutex.ReleaseMutex();
				return new StatusInfoManaged(StatusInfoManaged.INTERNAL_ERROR, e.Message);
			}
		}

		[DllImport("picard.dll")]
		private static extern void PC_graph_free(IntPtr graph);

		/// <summary>
		/// Frees the native graph and sets the caller's handle to zero so the variable no longer
		/// holds the freed handle; success is reported without any native status check.
		/// </summary>
		public StatusInfoManaged closeGraph(ref IntPtr graphHandle)
		{
			mutex.WaitOne();
			try
			{
				PC_graph_free(graphHandle);
				graphHandle = IntPtr.Zero;
				mutex.ReleaseMutex();
				return new StatusInfoManaged(StatusInfoManaged.RESULT_OK);
			}
			catch (Exception e)
			{
				mutex.ReleaseMutex();
				return new StatusInfoManaged(StatusInfoManaged.INTERNAL_ERROR, e.Message);
			}
		}

		[DllImport("picard.dll")]
		private static extern unsafe int PC_save_graph(IntPtr graph, char* path);

		/// <summary>
		/// Saves to an ANSI path; here a nonzero return from PC_save_graph means failure, the
		/// opposite of the vertex and edge calls, where zero signals failure.
		/// </summary>
		public unsafe StatusInfoManaged saveGraph(IntPtr graphHandle, string graphFileName)
		{
			mutex.WaitOne();
			try
			{
				IntPtr path = Marshal.StringToCoTaskMemAnsi(graphFileName);
				int retval = PC_save_graph(graphHandle, (char*)path);
				Marshal.FreeCoTaskMem(path);

				if (retval != 0)
				{
					mutex.ReleaseMutex();
					return new StatusInfoManaged(PC_get_status());
				}
				else
				{
					mutex.ReleaseMutex();
					return new StatusInfoManaged(StatusInfoManaged.RESULT_OK);
				}
			}
			catch (Exception e)
			{
				mutex.ReleaseMutex();
				return new StatusInfoManaged(StatusInfoManaged.INTERNAL_ERROR, e.Message);
			}
		}

		[DllImport("picard.dll")]
		private static extern uint PC_get_vertex(IntPtr graph, int x, int y);

		[DllImport("picard.dll")]
		private static extern uint PC_add_vertex(IntPtr graph, int x, int y);

		/// <summary>
		/// Adds a vertex at (x, y) and returns its id; zero is the failure value, in which case the
		/// native status is returned. A zero graph handle is rejected with BAD_REGUEST before any
		/// native call.
		/// </summary>
		public StatusInfoManaged addVertex(IntPtr graphHandle, int x, int y, out uint id)
		{
			id = 0;
			mutex.WaitOne();

			try
			{
				if (graphHandle == IntPtr.Zero)
				{
					mutex.ReleaseMutex();
					return new StatusInfoManaged(StatusInfoManaged.BAD_REGUEST, "No opened graph");
				}

				id = PC_add_vertex(graphHandle, x, y);

				if (id == 0)
				{
					mutex.ReleaseMutex();
					return new StatusInfoManaged(PC_get_status());
				}

				mutex.ReleaseMutex();
				return new StatusInfoManaged(StatusInfoManaged.RESULT_OK);
			}
			catch (Exception e)
			{
				mutex.ReleaseMutex();
				return new StatusInfoManaged(StatusInfoManaged.INTERNAL_ERROR, e.Message);
			}
		}

		[DllImport("picard.dll")]
		private static extern void PC_rem_vertex(IntPtr graph, uint vx_id);

		/// <summary>
		/// PC_rem_vertex returns nothing, so RESULT_OK only means the call did not throw, not that
		/// the vertex existed.
		/// </summary>
		public StatusInfoManaged removeVertex(IntPtr graphHandle, uint id)
		{
			mutex.WaitOne();
			try
			{
				if (graphHandle == IntPtr.Zero)
				{
					mutex.ReleaseMutex();
					return new StatusInfoManaged(StatusInfoManaged.BAD_REGUEST, "No opened graph");
				}

				PC_rem_vertex(graphHandle, id);
				mutex.ReleaseMutex();
				return new StatusInfoManaged(StatusInfoManaged.RESULT_OK);
			}
			catch (Exception e)
			{
				mutex.ReleaseMutex();
				return new StatusInfoManaged(StatusInfoManaged.INTERNAL_ERROR, e.Message);
			}
		}

		/// <summary>
		/// Looks up the vertex at exactly (x, y); an id of 0 is reported through the native status
		/// rather than as RESULT_OK.
		/// </summary>
		public StatusInfoManaged getVertexByCoords(IntPtr graphHandle, int x, int y, out uint id)
		{
			id = 0;
			mutex.WaitOne();
			try
			{
				if (graphHandle == IntPtr.Zero)
				{
					mutex.ReleaseMutex();
					return new StatusInfoManaged(StatusInfoManaged.BAD_REGUEST, "No opened graph");
				}

				id = PC_get_vertex(graphHandle, x, y);

				if (id == 0)
				{
					mutex.ReleaseMutex();
					return new StatusInfoManaged(PC_get_status());
				}

				mutex.ReleaseMutex();
				return new StatusInfoManaged(StatusInfoManaged.RESULT_OK);
			}
			catch (Exception e)
			{
				mutex.ReleaseMutex();
				return new StatusInfoManaged(StatusInfoManaged.INTERNAL_ERROR, e.Message);
			}
		}

		[DllImport("picard.dll")]
		private static extern uint PC_add_edge_by_coords(IntPtr graph, int sx, int sy, int ex, int ey, uint id, byte category, float weight, short flags, byte speedLimit, uint routeNameId);

		/// <summary>
		/// Adds an edge between the vertices at the given start and end coordinates with the
		/// caller-chosen id and attributes. The id the library returns is only tested for zero and
		/// is not passed back to the caller.
		/// </summary>
		public StatusInfoManaged addEdgeByCoords(IntPtr graphHandle, int startX, int startY, int endX, int endY, uint id, byte category, float weight, short flags, byte speedLimit, uint routeNameId)
		{
			mutex.WaitOne();
			try
			{
				if (graphHandle == IntPtr.Zero)
				{
					mutex.ReleaseMutex();
					return new StatusInfoManaged(StatusInfoManaged.BAD_REGUEST, "No opened graph");
				}

				uint resultId = PC_add_edge_by_coords(graphHandle, startX, startY, endX, endY, id, category, weight, flags, speedLimit, routeNameId);
				if (resultId == 0)
				{
					mutex.ReleaseMutex();
					return new StatusInfoManaged(PC_get_status());
				}

				mutex.ReleaseMutex();
				return new StatusInfoManaged(StatusInfoManaged.RESULT_OK);
			}
			catch (Exception e)
			{
				mutex.ReleaseMutex();
				return new StatusInfoManaged(StatusInfoManaged.INTERNAL_ERROR, e.Message);
			}
		}

		[DllImport("picard.dll")]
		private static extern uint PC_add_edge(IntPtr graph, uint start_vx_id, uint end_vx_id, uint id, byte category, float weight, short flags, byte speedLimit, uint routeNameId);

		/// <summary>
		/// Same as addEdgeByCoords but with existing vertex ids as endpoints; a zero result from
		/// the library is a failure.
		/// </summary>
		public StatusInfoManaged addEdge(IntPtr graphHandle, uint startId, uint endId, uint id, byte category, float weight, short flags, byte speedLimit, uint routeNameId)
		{
			mutex.WaitOne();
			try
			{
				if (graphHandle == IntPtr.Zero)
				{
					mutex.ReleaseMutex();
					return new StatusInfoManaged(StatusInfoManaged.BAD_REGUEST, "No opened graph");
				}

				uint resultId = PC_add_edge(graphHandle, startId, endId, id, category, weight, flags, speedLimit, routeNameId);
				if (resultId == 0)
				{
					mutex.ReleaseMutex();
					return new StatusInfoManaged(PC_get_status());
				}
				
				mutex.ReleaseMutex();
				return new StatusInfoManaged(StatusInfoManaged.RESULT_OK);
			}
			catch (Exception e)
			{
				mutex.ReleaseMutex();
				return new StatusInfoManaged(StatusInfoManaged.INTERNAL_ERROR, e.Message);
			}
		}

		[DllImport("picard.dll")]
		private static extern void PC_rem_edge(IntPtr graph, uint id);

		/// <summary>
		/// As with removeVertex, success only means no exception, since PC_rem_edge returns
		/// nothing.
		/// </summary>
		public StatusInfoManaged removeEdge(IntPtr graphHandle, uint id)
		{
			mutex.WaitOne();
			try
			{
				if (graphHandle == IntPtr.Zero)
				{
					mutex.ReleaseMutex();
					return new StatusInfoManaged(StatusInfoManaged.BAD_REGUEST, "No opened graph");
				}

				PC_rem_edge(graphHandle, id);

				mutex.ReleaseMutex();
				return new StatusInfoManaged(StatusInfoManaged.RESULT_OK);
			}
			catch (Exception e)
			{
				mutex.ReleaseMutex();
				return new StatusInfoManaged(StatusInfoManaged.INTERNAL_ERROR, e.Message);
			}
		}

		[DllImport("picard.dll")]
		private static extern unsafe uint PC_get_edge(void* graph, int x, int y);

		[DllImport("picard.dll")]
		private static extern unsafe uint PC_get_edge_attr(void* graph, uint id, byte* category, float* weight, short* flags, byte* speedLimit, uint* routeNameId);

		[DllImport("picard.dll")]
		private static extern uint PC_set_edge_attr(IntPtr graph, uint id, byte category, float weight, short flags, byte speedLimit, uint routeNameId, byte setMask);

		/// <summary>
		/// Writes edge attributes, passing setMask to the library along with the values; zero from
		/// PC_set_edge_attr means failure. There is no zero-handle check here; the handle goes
		/// straight to the library.
		/// </summary>
		public StatusInfoManaged setEdgeAttributes(IntPtr graphHandle, uint id, uint type, byte category, float weight, short flags, byte speedLimit, uint routeNameId, byte setMask)
		{
			try
			{
				mutex.WaitOne();
				uint retval = PC_set_edge_attr(graphHandle, id, category, weight, flags, speedLimit, routeNameId, setMask);

				if (retval == 0)
				{
					mutex.ReleaseMutex();
					return new StatusInfoManaged(PC_get_status());
				}

				mutex.ReleaseMutex();
				return new StatusInfoManaged(StatusInfoManaged.RESULT_OK);
			}
			catch (Exception e)
			{
				mutex.ReleaseMutex();
				return new StatusInfoManaged(StatusInfoManaged.INTERNAL_ERROR, e.Message); ;
			}
		}

		/// <summary>
		/// Reads edge attributes straight into the caller's out variables by pinning each one and
		/// passing its address to PC_get_edge_attr. They start at zero, which is what the caller
		/// gets if the library writes nothing to them.
		/// </summary>
		public unsafe StatusInfoManaged getEdgeAttributes(IntPtr graphHandle, uint id, out byte category, out float weight, out short flags, out byte speedLimit, out uint routeNameId)
		{
			category = 0;
			flags = 0;
			speedLimit = 0;
			routeNameId = 0;
			weight = 0.0f;
			try
			{
				mutex.WaitOne();
				fixed (uint* pRouteNameId = &routeNameId)
				{
					fixed (float* pWeight = &weight)
					{
						// category and speedLimit are both bytes, so one fixed statement pins
						// both.
						fixed (byte* pCategory = &category, pSpeedLimit = &speedLimit)
						{
							fixed (short* pFlags = &flags)
							{
								uint retval = PC_get_edge_attr((void*)graphHandle, id, pCategory, pWeight, pFlags, pSpeedLimit, pRouteNameId);
								if (retval == 0)
								{
									mutex.ReleaseMutex();
									return new StatusInfoManaged(PC_get_status());
								}
							}
						}
					}
				}
				mutex.ReleaseMutex();
				return new StatusInfoManaged(StatusInfoManaged.RESULT_OK);
			}
			catch (Exception e)
			{
				mutex.ReleaseMutex();
				return new StatusInfoManaged(StatusInfoManaged.INTERNAL_ERROR, e.Message); ;
			}
		}

		[DllImport("picard.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern unsafe int PC_alg_astar(IntPtr graph, uint start_vx_id,
			uint end_vx_id, ref VirtualCar virtualCar, int optimizationType, float coef, out void* pRouteItems, double* length, int ignoreDirections);

		/// <summary>
		/// Runs the library's A* search from startId to endId for the given car and optimization
		/// goal. The native return is a count: negative means error (native status), zero means no
		/// route (RESULT_OK with "Route not found" and routeItems left null), positive is the
		/// number of route items to copy. length is written by the library through a pinned pointer
		/// to the out parameter.
		/// </summary>
		public unsafe StatusInfoManaged algorithmAStar(IntPtr graphHandle, uint startId, uint endId, VirtualCar virtualCar, OptimizationTypeEnum optimizationType, float coef, out RouteItem[] routeItems, out double length, bool ignoreDirections)
		{
			mutex.WaitOne();
			routeItems = null;
			length = 0;
			void* pRouteItems = null;

			if (graphHandle == IntPtr.Zero)
			{
				mutex.ReleaseMutex();
				return new StatusInfoManaged(StatusInfoManaged.BAD_REGUEST, "No graph is loaded");
			}

			fixed (double* pLength = &length)
			{
				int indoor = 0;
				// The library takes the flag as an int: 1 when directions are ignored, 0
				// otherwise.
				if (ignoreDirections) indoor = 1;
				int retval;
				// An exception from the native call releases the mutex and is rethrown to the
				// caller instead of being turned into an INTERNAL_ERROR status.
				try
				{
					retval = PC_alg_astar(graphHandle, startId, endId, ref virtualCar, (int)optimizationType, coef, out pRouteItems, pLength, indoor);
				}
				catch (Exception e)
				{
					mutex.ReleaseMutex();
					throw e;
				}

				if (retval < 0)
				{
					mutex.ReleaseMutex();
					return new StatusInfoManaged(PC_get_status());
				}

				if (retval == 0)
				{
					mutex.ReleaseMutex();
					return new StatusInfoManaged(StatusInfoManaged.RESULT_OK, "Route not found");
				}

				// Items are read at a fixed stride of 36 bytes from the native array: with retval
				// 3 they start at offsets 0, 36 and 72.
				routeItems = new RouteItem[retval];
				for (int i = 0; i < retval; i++)
				{
					routeItems[i] = (RouteItem)Marshal.PtrToStructure((IntPtr)((byte*)pRouteItems + i * 36), typeof(RouteItem));
				}

				// The native array is released only after every item has been copied into managed
				// RouteItem values.
				PC_free_route_items(pRouteItems);
				mutex.ReleaseMutex();
				return new StatusInfoManaged(StatusInfoManaged.RESULT_OK);
			}
		}

		[DllImport("picard.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern unsafe int PC_alg_dijk(IntPtr graph, uint start_vx_id,
			uint end_vx_id, ref VirtualCar virtualCar, int route_type, out void* pRouteItems, double* length, int ignoreDirections);

		[DllImport("picard.dll", CallingConvention = CallingConvention.StdCall)]
		private static extern unsafe int PC_alg_range(IntPtr graph, uint start_vx_id, ref VirtualCar virtualCar, out void* pRouteItems, float maxLength, int ignoreDirections);

		/// <summary>
		/// Range search from startId bounded by maxLength, which is narrowed to float for the
		/// library, so a double such as 0.1 is passed as the nearest float. Results follow the same
		/// count convention and 36-byte stride as algorithmAStar, and native exceptions are
		/// likewise rethrown after the mutex is released.
		/// </summary>
		public unsafe StatusInfoManaged algorithmRange(IntPtr graphHandle, uint startId, VirtualCar virtualCar, out RouteItem[] routeItems, double maxLength, bool ignoreDirections)
		{
			mutex.WaitOne();
			routeItems = null;

			if (graphHandle == IntPtr.Zero)
			{
				mutex.ReleaseMutex();
				return new StatusInfoManaged(StatusInfoManaged.BAD_REGUEST, "No graph is loaded");
			}

			int indoor = 0;
			if (ignoreDirections) indoor = 1;
			void* pRouteItems = null;

			int retval;
			try
			{
				retval = PC_alg_range(graphHandle, startId, ref virtualCar, out pRouteItems, (float)maxLength, indoor);
			}
			catch (Exception e)
			{
				mutex.ReleaseMutex();
				throw e;
			}
			if (retval < 0)
			{
				mutex.ReleaseMutex();
				return new StatusInfoManaged(PC_get_status());
			}

			if (retval == 0)
			{
				mutex.ReleaseMutex();
				return new StatusInfoManaged(StatusInfoManaged.RESULT_OK, "Route not found");
			}

			routeItems = new RouteItem[retval];
			for (int i = 0; i < retval; i++)
			{
				routeItems[i] = (RouteItem)Marshal.PtrToStructure((IntPtr)((byte*)pRouteItems + i * 36), typeof(RouteItem));
			}

			PC_free_route_items(pRouteItems);
			mutex.ReleaseMutex();
			return new StatusInfoManaged(StatusInfoManaged.RESULT_OK);
		}

		[DllImport("picard.dll")]
		private static extern unsafe int PC_alg_components(IntPtr graph, out IntPtr components);

		/// <summary>
		/// Fetches the graph's components from PC_alg_components without taking the mutex. A count
		/// of zero or less returns the native status with components left null.
		/// </summary>
		public StatusInfoManaged algorithmComponents(IntPtr graphHandle, out GraphComponent[] components)
		{
			components = null;

			if (graphHandle == IntPtr.Zero)
				return new StatusInfoManaged(StatusInfoManaged.BAD_REGUEST, "No graph is loaded");

			IntPtr pComponents = IntPtr.Zero;
			int count = PC_alg_components(graphHandle, out pComponents);

			if (count <= 0)
				return new StatusInfoManaged(PC_get_status());

			components = new GraphComponent[count];
			for (int i = 0; i < components.Length; i++)
			{
				// pComponents is read as a pointer to an array of pointers: the first ReadIntPtr
				// gets the array, the second takes entry i at i * IntPtr.Size (offset 16 for i = 2
				// in a 64-bit process), and each entry is copied into a GraphComponent holding a
				// count and an ids pointer.
				components[i] = (GraphComponent)Marshal.PtrToStructure(Marshal.ReadIntPtr(Marshal.ReadIntPtr(pComponents), IntPtr.Size * i), typeof(GraphComponent));
			}

			// The same count is passed back to PC_free_components after all structs have been
			// copied.
			PC_free_components(pComponents, count);
			return new StatusInfoManaged(StatusInfoManaged.RESULT_OK);
		}

		[DllImport("picard.dll")]
		private static extern unsafe void PC_free_route_items(void* segments);

		[DllImport("picard.dll")]
		private static extern void PC_free_components(IntPtr pComponents, int count);

		[DllImport("picard.dll")]
		private static extern uint PC_add_restriction(IntPtr graph, uint edge_id, short max_width, short max_height, short max_weight);

		[DllImport("picard.dll")]
		private static extern uint PC_add_restricted_edge(IntPtr graph, uint edge_id, uint restricted_edge_id);

		/// <summary>
		/// Adds width, height and weight limits to an edge; this and the other restriction methods
		/// call the library directly, without the mutex or a handle check. Success returns the
		/// default struct, whose error is 0 and description null, rather than RESULT_OK.
		/// </summary>
		public StatusInfoManaged addRestriction(IntPtr graph, uint edgeId, short maxWidth, short maxHeight, short maxWeight)
		{
			try
			{
				uint retval = PC_add_restriction(graph, edgeId, maxWidth, maxHeight, maxWeight);
				if (retval == 0)
				{
					return new StatusInfoManaged(PC_get_status());
				}

				return new StatusInfoManaged();
			}
			catch (Exception e)
			{
				return new StatusInfoManaged(StatusInfoManaged.INTERNAL_ERROR, e.Message);
			}
		}

		[DllImport("picard.dll", EntryPoint = "PC_rem_restriction")]
		private static extern uint PC_rem_restriction(IntPtr graph, uint edge_id);

		/// <summary>
		/// Removes the restriction from an edge; zero from the library is a failure, and success
		/// again yields the default struct with error 0.
		/// </summary>
		public StatusInfoManaged removeRestriction(IntPtr graph, uint edgeId)
		{
			try
			{
				uint retval = PC_rem_restriction(graph, edgeId);
				if (retval == 0)
				{
					return new StatusInfoManaged(PC_get_status());
				}

				return new StatusInfoManaged();
			}
			catch (Exception e)
			{
				return new StatusInfoManaged(StatusInfoManaged.INTERNAL_ERROR, e.Message);
			}
		}

		[DllImport("picard.dll")]
		private static extern uint PC_rem_restricted_edge(IntPtr graph, uint edge_id, uint restricted_edge_id);

		/// <summary>
		/// Overload that registers restrictedEdgeId against edgeId through PC_add_restricted_edge,
		/// with the same zero-is-failure and default-success conventions.
		/// </summary>
		public StatusInfoManaged addRestriction(IntPtr graph, uint edgeId, uint restrictedEdgeId)
		{
			try
			{
				uint retval = PC_add_restricted_edge(graph, edgeId, restrictedEdgeId);
				if (retval == 0)
				{
					return new StatusInfoManaged(PC_get_status());
				}

				return new StatusInfoManaged();
			}
			catch (Exception e)
			{
				return new StatusInfoManaged(StatusInfoManaged.INTERNAL_ERROR, e.Message);
			}
		}

		/// <summary>
		/// Overload that undoes the pairing made by the three-id addRestriction, with the same
		/// result conventions.
		/// </summary>
		public StatusInfoManaged removeRestriction(IntPtr graph, uint edgeId, uint restrictedEdgeId)
		{
			try
			{
				uint retval = PC_rem_restricted_edge(graph, edgeId, restrictedEdgeId);
				if (retval == 0)
				{
					return new StatusInfoManaged(PC_get_status());
				}

				return new StatusInfoManaged();
			}
			catch (Exception e)
			{
				return new StatusInfoManaged(StatusInfoManaged.INTERNAL_ERROR, e.Message);
			}
		}

		// GraphMerger
		[DllImport("picard.dll")]
		private static extern int PC_merge_graphs(String path_src_a, String path_src_b, String path_dest, IntPtr pMessage);

		/// <summary>
		/// Merges two graph files into a destination file while holding the mutex for the whole
		/// run. A timer fires immediately and then every 100 ms, calling checkStatus on a
		/// thread-pool thread to report the text in pMessage, which is passed to PC_merge_graphs.
		/// The outcome comes from PC_get_status, and any error other than RESULT_OK is reported as
		/// INTERNAL_ERROR with the native description.
		/// </summary>
		public StatusInfoManaged mergeGraphs(string sourceFileNameA, string sourceFileNameB, string destFileName)
		{
			mutex.WaitOne();
			Timer t = new Timer(new TimerCallback(checkStatus), this, 0, 100);

			try
			{
				PC_merge_graphs(sourceFileNameA, sourceFileNameB, destFileName, pMessage);
				StatusInfoManaged st = new StatusInfoManaged(PC_get_status());
				if (st.error != StatusInfoManaged.RESULT_OK)
				{
					return new StatusInfoManaged(StatusInfoManaged.INTERNAL_ERROR, st.description);
				}
				return st;
			}
			catch (Exception e)
			{
				return new StatusInfoManaged(StatusInfoManaged.INTERNAL_ERROR, e.Message);
			}
			finally
			{
				t.Dispose();
				t = null;
				mutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// Timer callback: reads pMessage as an ANSI string and raises OnStatusMessageChange if
		/// anyone has subscribed.
		/// </summary>
		private void checkStatus(Object sender)
		{
			string statusMessage = Marshal.PtrToStringAnsi(pMessage);
			if (this.statusMessageChanged != null)
				this.statusMessageChanged(statusMessage);
		}

		[DllImport("picard.dll")]
		private static extern unsafe int PC_get_edges_by_coords(IntPtr graph, int x, int y, out void* pIds);
		[DllImport("picard.dll")]
		private static extern unsafe int PC_free_id_array(void* pIds);

		/// <summary>
		/// Lists the edge ids at (x, y) without the mutex. idsOnCoords starts as an empty array, so
		/// the caller never gets null; a negative count becomes INTERNAL_ERROR through the thrown
		/// exception, and zero returns RESULT_OK with the empty array.
		/// </summary>
		public unsafe StatusInfoManaged getEdgesByCoords(IntPtr graph, int x, int y, out uint[] idsOnCoords)
		{
			idsOnCoords = new uint[0];
			try
			{
				void* pIds = null;
				int retval = PC_get_edges_by_coords(graph, x, y, out pIds);
				if (retval < 0)
				{
					throw new Exception("getEdgesByCoords failed");
				}

				if (retval == 0)
				{
					return new StatusInfoManaged(StatusInfoManaged.RESULT_OK);
				}

				idsOnCoords = new uint[retval];
				for (int i = 0; i < retval; i++)
				{
					// Ids are read in 4-byte steps: id i sits at offset i * sizeof(uint), so 8 for
					// i = 2; the native array is freed once all are copied.
					idsOnCoords[i] = (uint)Marshal.PtrToStructure((IntPtr)((byte*)pIds + i * sizeof(uint)), typeof(uint));
				}

				PC_free_id_array(pIds);
			}
			catch (Exception e)
			{
				return new StatusInfoManaged(StatusInfoManaged.INTERNAL_ERROR, e.Message);
			}
			return new StatusInfoManaged(StatusInfoManaged.RESULT_OK);
		}

		/// <summary>
		/// Public and replaceable; the constructor sets it to defaultWeightFunction.
		/// </summary>
		public WeightFunctionDelegate weightFunction;

		/// <summary>
		/// Identity weighting that ignores category and id, so (12.5, 3, 7) returns 12.5.
		/// </summary>
		private double defaultWeightFunction(double weight, int category, int id)
		{
			return weight;
		}

	}
}
