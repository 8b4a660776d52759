namespace Obrotro.RedirectionManager
{
    // The host's callbacks that RedirectionManagerBase.RegisterEventHandler takes.
    public enum ManagerEventHandler
    {
        OnStatusChanged,
        OnStopped,
    }
}
