namespace APIUpdater.Framework.Data
{
    public class UniqueNameProvider
    {
        public static readonly UniqueNameProvider Instance = new UniqueNameProvider();

        private UniqueNameProvider()
        {
        }

        /// <summary>
        /// A variable name unique for the place (line and column) it is made for.
        /// </summary>
        public string MakeName(string prefix, int line, int column)
        {
            // The name depends only on the arguments, so the same prefix and place always give the
            // same name, e.g. "Foo", 3, 10 gives "Foo_3_10".
            return prefix + "_" + line + "_" + column;
        }
    }
}
