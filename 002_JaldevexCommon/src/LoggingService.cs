/*
 * Writes messages to the SharePoint diagnostic trace log under one area with two categories, Error
 * and Monitoring. Both static helpers share a single, lazily created instance and look up their
 * category by name in the Areas collection that ProvideAreas defines.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Administration;

namespace Jaldevex.Common
{
    /* 
         * Refer to this resource for logging service specifics:
         * http://msdn.microsoft.com/en-us/library/aa543653.aspx
         */
    public class LoggingService : SPDiagnosticsServiceBase
    {
        /// <summary>
        /// LogError and TraceLog look up their categories by these names, so each must match what
        /// ProvideAreas registers.
        /// </summary>
        public const string
            AREA_Diagnostic = "Jaldevex Web Parts",
            CATEGORY_Error = "Error",
			CATEGORY_Monitoring = "Monitoring";

        private static LoggingService _current = null;
        private static Object _lock = new Object();

        private LoggingService()
            : base("Jaldevex Logging Service", SPFarm.Local)
        {
        }

        public static LoggingService Current
        {
            get
            {
                // The lock makes concurrent first calls share one instance instead of each
                // building its own.
                lock (_lock)
                {
                    if (_current == null)
                    {
                        _current = new LoggingService();
                    }

                    return _current;
                }
            }
        }

        public static void LogError(string errorMessage)
        {
            var category = Current.Areas[AREA_Diagnostic].Categories[CATEGORY_Error];
            // The error category is traced at Unexpected severity.
            Current.WriteTrace(0, category, TraceSeverity.Unexpected, errorMessage);
        }

        protected override IEnumerable<SPDiagnosticsArea> ProvideAreas()
        {
            List<SPDiagnosticsArea> areas = new List<SPDiagnosticsArea>
            { 
                new SPDiagnosticsArea(AREA_Diagnostic, new List<SPDiagnosticsCategory>  
                { 
                    new SPDiagnosticsCategory(CATEGORY_Monitoring, TraceSeverity.Verbose, EventSeverity.Information, 15, 40),
                    new SPDiagnosticsCategory(CATEGORY_Error, TraceSeverity.High, EventSeverity.ErrorCritical, 10, 40),
                })
            };
            
            return areas;
        }

        public static void TraceLog(string message)
        {			
			var category = Current.Areas[AREA_Diagnostic].Categories[CATEGORY_Monitoring];
            // Monitoring messages use Monitorable severity, separate from errors.
            Current.WriteTrace(0, category, TraceSeverity.Monitorable, message);
        }
    }
}
