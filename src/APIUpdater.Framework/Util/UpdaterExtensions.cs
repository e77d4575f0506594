using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;

namespace APIUpdater.Framework.Util
{
    public static class UpdaterExtensions
    {
        /// <summary>
        /// Outer/Inner, as configurations name a nested type, to Outer.Inner, as source code does.
        /// </summary>
        public static string ILToSourceCodeName(this string typeName)
        {
            return typeName.Replace('/', '.');
        }

        public static string NonWildcardOrDefault(this string name, string fallback)
        {
            return name == "*" ? fallback : name;
        }

        public static T FindMatch<T>(this IEnumerable<T> configurations, MemberReferenceSpec member) where T : MemberReferenceReplacementConfig
        {
            return configurations.FirstOrDefault(configuration => configuration.Source.Matches(member));
        }

        /// <summary>
        /// The first index from which every argument to the end is removed; the count when the last one stays.
        /// </summary>
        public static int StartIndexForSequentialArgumentsRemoval(this int argumentCount, IEnumerable<int> removals)
        {
            var index = argumentCount;
            while (index > 0 && removals.Contains(index - 1))
                index--;
            return index;
        }
    }
}
