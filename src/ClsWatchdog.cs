/*
 * Forwards watchdog pings and enable requests to a control-thread object, and records the
 * requested enable state only when the control thread reports success.
 */
namespace uBolometerDLL
{

    internal class ClsWatchdog
    {
        private readonly ClsControlThread _controlObject;
        
        public ClsWatchdog(ClsControlThread controlObject)
        {
            _controlObject = controlObject;
        }
        
        public void Ping()
        {
            _controlObject?.WatchdogPing();
        }
        
        public EnErrorCodes Enable(bool state)
        {
            var rc = _controlObject.WatchdogEnable(state);
            
            if (rc == EnErrorCodes.ErrNone)
            {
                // If the call fails, EnabledState keeps its previous value.
                EnabledState = state;
            }
            
            return rc;
        }

        public bool EnabledState { get; private set; }
    }

}
