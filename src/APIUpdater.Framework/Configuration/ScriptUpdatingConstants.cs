namespace APIUpdater.Framework.Configuration
{
    public static class ScriptUpdatingConstants
    {
        /// <summary>
        /// Unity's class that adds a component named by a string at run time.
        /// </summary>
        public static class RuntimeHelperClass
        {
            public const string FullName = "UnityEngineInternal.APIUpdaterRuntimeServices";
        }
    }
}
