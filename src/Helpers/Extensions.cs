using System.Collections.Generic;
using System.Linq;
using Velranex.Reporting.Models.Common;

namespace Velranex.Reporting.Views.Helpers
{
    internal static class Extensions
    {
        /// <summary>
        /// Returns all <paramref name="rootTarget"/> descendants including the <paramref name="rootTarget"/>
        /// </summary>
        internal static IEnumerable<Target> GetTargets(this Target rootTarget)
        {           
            yield return rootTarget;
            foreach (Target child in rootTarget.Children)            
                foreach (Target target in child.GetTargets())
                    yield return target;            
        }

        /// <summary>
        /// Calculate the sum of selected columns
        /// </summary>
        internal static int GetSumOfSelectedColumns(this Target rootTarget) => 
            rootTarget.GetTargets().Select(t=>t.ColumnNames.Count).Sum();
    }
}
