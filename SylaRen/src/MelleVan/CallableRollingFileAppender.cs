/*
 * Extends log4net's RollingFileAppender so the log can be rolled on demand. Each instance
 * subscribes to Program.RollEvent, whose handler only sets a flag. The next append then rolls the
 * file before writing.
 */
using log4net;
using log4net.Appender;
using System;

namespace MelleVan
{
    public class CallableRollingFileAppender : RollingFileAppender
    {
        public CallableRollingFileAppender()
            : base()
        {
            Program.RollEvent += this.Roll;
        }

        public void Roll(object sender, EventArgs e)
        {
            
                this.rollBeforeNextAppend = true;
            
        }

        public bool rollBeforeNextAppend { get; set; }

        /// <summary>
        /// A closed appender leaves the roll event, so replaced appenders are not kept alive.
        /// </summary>
        protected override void OnClose()
        {
            Program.RollEvent -= this.Roll;
            base.OnClose();
        }

        protected override void AdjustFileBeforeAppend()
        {
            // A requested roll closes the file, shifts backups, reopens a fresh file and clears
            // the flag; size or date rolling is skipped for that append.
            if (this.rollBeforeNextAppend)
            {
                this.CloseFile();
                this.RollOverRenameFiles(this.File);

                this.SafeOpenFile(this.File, append: false);

                this.rollBeforeNextAppend = false;
            }
            else
            {
                base.AdjustFileBeforeAppend();
            }
        }
    }
}
