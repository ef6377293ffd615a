using System.Resources;

namespace EOnlineGadgets.eplug.Resources
{
    /// <summary>
    /// Strings of Translation.resx.
    /// </summary>
    internal class Translation
    {
        private static readonly ResourceManager resourceManager = new ResourceManager("EOnlineGadgets.eplug.Resources.Translation", typeof(Translation).Assembly);

        internal static string ForEvaluationPurposesOnly
        {
            get { return resourceManager.GetString("ForEvaluationPurposesOnly"); }
        }
    }
}
