/*
 * Registers this assembly's trace module through the attribute on an empty installer; Log binds to
 * it and supplies the static trace calls.
 */
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.RedirectionManager
{
    [TraceModule("IcaClient_DesktopViewer_RedirectionManager",
                 "6C8E0EE6-61A4-4FE5-8A04-52BB6C99F342",
                 "361B7154-D631-42C0-891E-F032201769FA")]
    internal sealed class MyTraceModuleInstaller : TraceModuleInstaller
    {
    }

    sealed class Log : TraceModule<MyTraceModuleInstaller>
    {
    }
}
