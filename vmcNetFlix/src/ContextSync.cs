namespace vmcNetFlix
{
    public class ContextSync
    {
        public bool bInit;
        public bool bBusy;
        public bool bProcessing;
        public int  iCancelWaiting;

        public ContextSync()
        {
            this.bBusy = false;
            this.bInit = false;
            this.bProcessing = false;
            this.iCancelWaiting = 0;
        }

        public bool bCancelled
        {
            get
            {
                // If cancel waiting > 0, someone is waiting for this operation to cancel
                if (this.iCancelWaiting > 0) return true;

                return false;
            }
            // Setting true adds one waiter and false removes one, never going below zero, so the
            // flag stays set until every waiter has cleared it. For example, two true sets need
            // two false sets.
            set
            {
                if (value == true)
                {
                    // Someone is waiting for this operation to cancel
                    iCancelWaiting++;
                }
                else
                {
                    // Person who was waiting is done with the wait
                    if (this.iCancelWaiting > 0)
                    {
                        this.iCancelWaiting--;
                    }
                }
            }
        }
    } // class
} // namespace
