/*
 * Feature receiver that, on activation, records the first activation time in the local farm's
 * property bag. Later activations find the entry already present and leave it untouched.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;


namespace Jaldevex.CascadedLookup.Features.Jaldevex.CascadedLookup
{
    [Guid("84d297be-9195-49ae-a2ee-db0e3eb2b072")]
    public class JaldevexEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// A fixed key. The entry actually written is this name with "_Date" appended.
        /// </summary>
        private const string FARMPROPERTYNAME = "Jaldevex_37826194-ac2d-4710-8392-82868119ceb9";

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            try
            {
                // Runs with elevated privileges so the farm property bag can be updated under the
                // application pool identity. The local time is stored as a string in the current
                // culture's format. Any exception is caught and ignored, so activation still
                // completes.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                                                         {
                                                             SPFarm farm = SPFarm.Local;
                                                             if (!farm.Properties.ContainsKey(FARMPROPERTYNAME + "_Date"))
                                                             {
                                                                 farm.Properties.Add(FARMPROPERTYNAME + "_Date", Convert.ToString(DateTime.Now));
                                                                 farm.Update();
                                                             }
                                                         });
            }
            catch (Exception)
            {
            }
        }
    }
}
