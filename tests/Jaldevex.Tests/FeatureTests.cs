/*
 * Checks that activating the CascadedLookup feature, read from its Feature.xml in the checkout,
 * stores the current time under a farm property on the first activation and leaves an existing
 * value alone on later ones. Repository finds such files by walking up from the test assembly's
 * folder to the one holding Jaldevex.sln.
 */
using System;
using System.IO;
using Jaldevex.Example;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace Jaldevex.Tests
{
    public class FeatureTests
    {
        /// <summary>
        /// The farm property key that the feature's activation writes.
        /// </summary>
        private const string TrialDate = "Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_Date";

        [Fact]
        public void FirstActivationRecordsTheTrialDateAndLaterOnesKeepIt()
        {
            string featureXml = Repository.PathOf("001_JaldevexCascadedLookup/src/Features/Jaldevex/CascadedLookup/Feature.xml");
            SPSite site = new StandInSite().Web.Site;
            // With the key removed, the next activation counts as a first one.
            SPFarm.Local.Properties.Remove(TrialDate);

            FeatureActivation.Activate(featureXml, site);
            DateTime recorded = Convert.ToDateTime(SPFarm.Local.Properties[TrialDate]);
            // The stored time must fall within the last minute.
            Assert.InRange(recorded, DateTime.Now.AddMinutes(-1), DateTime.Now);

            // A fixed value shows whether the second activation rewrites it.
            SPFarm.Local.Properties[TrialDate] = "01/02/2020 10:00:00";
            FeatureActivation.Activate(featureXml, site);
            Assert.Equal("01/02/2020 10:00:00", SPFarm.Local.Properties[TrialDate]);
        }
    }

    internal static class Repository
    {
        /// <summary>A path in the checkout, found from the test assembly's folder upwards.</summary>
        public static string PathOf(string relative)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Jaldevex.sln")))
            {
                // TrimEnd drops a trailing separator, so GetDirectoryName gives the parent folder
                // and not the same one again.
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return Path.Combine(dir, relative);
        }
    }
}
