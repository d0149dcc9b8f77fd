/*
 * Reports the connect stage a connection attempt has reached, optionally with a counter for that
 * stage.
 */
using System;
namespace Communication.Common.Client
{
    public class ConnectProgressEventArgs : EventArgs
    {
        private readonly int? currentStageCounter;
        public ConnectStage Stage { get; }
        public int? CurrentStageCounter
        {
            get
            {
                return this.currentStageCounter;
            }
        }
        public ConnectProgressEventArgs (ConnectStage stage)
        {
            this.Stage = stage;
            // An empty nullable marks that no counter applies to this stage.
            this.currentStageCounter = new int? ();
        }
        public ConnectProgressEventArgs (ConnectStage stage, int counter)
        {
            this.Stage = stage;
            this.currentStageCounter = new int? (counter);
        }
    }
}
