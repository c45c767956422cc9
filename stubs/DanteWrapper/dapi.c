/*
 * Stand-in for the native DanteWrapper library: the DAPI lifecycle. dapi_new reads the network
 * file; dapi_utils_step runs the simulation (file reloads) and fires the queued callbacks;
 * dapi_delete frees everything.
 */
#include <stdlib.h>
#include "wrapper.h"

DW_API int dante_wrapper_dapi_new(void)
{
    if (dw_initialized) return DW_ERR_BUSY;
    int rc = dw_model_load(getenv("DANTE_WRAPPER_NETWORK"));
    if (rc != DW_OK) return rc;
    dw_initialized = 1;
    return DW_OK;
}

/* Never blocks: the managed loop calls this about once per millisecond. */
DW_API void dante_wrapper_dapi_utils_step(int timeout_ms)
{
    (void)timeout_ms;
    if (!dw_initialized) return;
    dw_model_poll();
    dw_conmon_step();
    dw_run_events();
}

DW_API void dante_wrapper_dapi_delete(void)
{
    dw_browse_free_all();
    dw_conmon_free_all();
    dw_routing_free_all();
    dw_devices_free_all();
    dw_model_free();
    dw_initialized = 0;
}
