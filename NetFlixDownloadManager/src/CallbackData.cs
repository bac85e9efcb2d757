namespace vmcNetFlix
{
    class CallbackData
    {
        public int ExperienceId;
        public int ItemId;
        public int Status;

        public CallbackData(int experienceId, int itemId, int status)
        {
            this.ExperienceId = experienceId;
            this.ItemId = itemId;
            this.Status = status;
        }
    }
}
