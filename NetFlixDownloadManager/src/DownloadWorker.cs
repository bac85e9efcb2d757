using System.ComponentModel;

namespace vmcNetFlix
{
    class DownloadWorker<ArgsType> : BackgroundWorker where ArgsType : class
    {
        private ArgsType args = null;
        public ArgsType Args
        {
            get { return this.args; }
        }

        public void RunWorkerAsync(ArgsType args)
        {
            this.args = args;
            this.RunWorkerAsync((object)args);
        }
    }
}
