using log4net.Appender;
using System;

namespace MelleVan
{
    /// <summary>
    /// A rolling file appender that can also be told to roll over on demand.
    /// </summary>
    public class CallableRollingFileAppender : RollingFileAppender
    {
        public CallableRollingFileAppender()
        {
            // Each instance subscribes to the roll event until it is closed.
            SylaRenUpdaterService.PipeServer.RollEvent += Roll;
        }
        public void Roll(object sender, EventArgs e)
        {
            // Sets a flag only; the roll happens at the next append, on the logging thread.
            rollBeforeNextAppend = true;
        }

        public bool rollBeforeNextAppend { get; set; }

        /// <summary>
        /// A closed appender (logging reconfigured for offline mode) leaves the roll event.
        /// </summary>
        protected override void OnClose()
        {
            SylaRenUpdaterService.PipeServer.RollEvent -= Roll;
            base.OnClose();
        }

        /// <summary>
        /// A requested roll replaces the normal size and date check for that one append.
        /// </summary>
        protected override void AdjustFileBeforeAppend()
        {
            if (rollBeforeNextAppend)
            {
                CloseFile();
                RollOverRenameFiles(this.File);
                SafeOpenFile(this.File, false);
                rollBeforeNextAppend = false;
            }
            else
                base.AdjustFileBeforeAppend();
        }
    }
}
