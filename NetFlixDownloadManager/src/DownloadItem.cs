using System;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace vmcNetFlix
{
    [Serializable]
    public class DownloadItem : ISerializable
    {
        protected string user;
        protected Uri source;
        protected string destination;
        protected Stream fs;
        protected string userAgent;
        protected int experienceId;
        protected int itemId;
        protected bool itemCancel;
        protected int errorCount;
        protected object args;

        public DownloadItem(string user, Uri source, string destination, Stream fs, string userAgent, int experienceId, int itemId)
        {
            this.user         = user;
            this.source       = source;
            this.destination  = destination;
            this.fs           = fs;
            this.userAgent    = userAgent;
            this.experienceId = experienceId;
            this.itemId       = itemId;
            this.itemCancel   = false;
            this.errorCount   = 0;
        }

        protected DownloadItem(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new System.ArgumentNullException("info");
            }
            this.user         = (string)info.GetValue("AltUser",         typeof(string));
            this.source       = (Uri)   info.GetValue("AltSource",       typeof(Uri));
            this.destination  = (string)info.GetValue("AltDestination",  typeof(string));
            this.fs           = (Stream)info.GetValue("AltFS",           typeof(object));
            this.userAgent    = (string)info.GetValue("AltUserAgent",    typeof(string));
            this.experienceId = (int)   info.GetValue("AltExperienceId", typeof(int));
            this.itemId       = (int)   info.GetValue("AltItemId",       typeof(int));
            this.itemCancel   = (bool)  info.GetValue("AltItemCancel",   typeof(bool));
            this.errorCount   = (int)   info.GetValue("AltErrorCount",   typeof(int));
            this.args         = info.GetValue("AltArgs",         typeof(object));
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        virtual public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
           if (info == null)
            {
                throw new System.ArgumentNullException("info");
            }
           info.AddValue("AltUser", this.user);
           info.AddValue("AltSource", this.source);
           info.AddValue("AltDestination", this.destination);
           info.AddValue("AltFS", null);
           info.AddValue("AltUserAgent", this.userAgent);
           info.AddValue("AltExperienceId", this.experienceId);
           info.AddValue("AltItemId", this.itemId);
           info.AddValue("AltItemCancel", this.itemCancel);
           info.AddValue("AltErrorCount", this.errorCount);
           info.AddValue("AltArgs", null);
        }

        public string User
        {
            get { return this.user; }
        }

        public Uri Source
        {
            get { return this.source; }
        }

        public string Destination
        {
            get { return this.destination; }
        }
        public Stream FS
        {
            get { return this.fs; }
            set { this.fs = value; }
        }

        public string UserAgent
        {
            get { return this.userAgent; }
        }

        public int ExperienceId
        {
            get { return this.experienceId; }
        }

        public int ItemId
        {
            get { return this.itemId; }
        }

        public bool ItemCancel
        {
            get { return this.itemCancel; }
            set { this.itemCancel = value; }
        }

        public int ErrorCount
        {
            get { return this.errorCount; }
            set { this.errorCount = value; }
        }

        public object Argument
        {
            get { return this.args; }
            set { this.args = value; }
        }
    }
}
