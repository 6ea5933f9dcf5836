using System;
using System.Reflection;

namespace Jaldevex.Common
{
    /// <summary>
    /// A TryCatch class encapsulates the pattern of the standard code base.  Inside a "TryCatch.Run(_CODE_)" you find a delegate
    /// representing the code to run inside the context of a try/catch.  If any errors occur, the code logs the error using the standard
    /// logging mechanism and then calls a delegate that handles the exception.  By default the exception is simply rethrown, but other
    /// exception handling mechanisms can be used.
    /// </summary>
    public static class TryCatch
    {
        #region Delegates

        /// <summary>
        /// A delegate that represents the way an exception should be handled.  By default they are simply are rethrown (the TryCatch.ThrowException
        /// method) but other methods may be passed in that handle exceptions differently
        /// </summary>
        /// <param name="e">The exception to handle</param>
        public delegate void CatchCode(Exception e);

        /// <summary>
        /// A delegate that represents the code to run inside a try/catch block.
        /// </summary>
        public delegate void RunCode();

        #endregion

        #region Fields

        /// <summary>
        /// Not used by the methods shown; Run passes the ThrowException method itself.
        /// </summary>
        private static CatchCode _throwException = null;

        #endregion

        #region Methods

        /// <summary>
        /// Get the product from the assembly attribtues
        /// </summary>
        /// <param name="assembly">The assembly to Query</param>
        /// <returns>The value of Product from the AssemblyProductAttribute of the assembly</returns>
        private static string GetAssemblyProductAttribute(Assembly assembly)
        {
            string result = "";

            // Get all Product attributes on this assembly
            object[] attributes = assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
            // If there is at least one Product attribute

            if (attributes.Length > 0)
                // Select the first one            
                return ((AssemblyProductAttribute)attributes[0]).Product;
            else
            {
                // Otherwise return the first part of the name
                String name = assembly.FullName;
                if (!String.IsNullOrEmpty(name))
                {
                    result = name.Split(',')[0];
                }
            }

            return result;
        }

        /// <summary>
        /// TryCatch.Run will run the code as a delegate and log errors / rethrow
        /// 
        /// Use like:
        /// 
        /// TryCatch.Run(delegate
        /// {
        ///     _file = null;
        ///     using (SPSite site = new SPSite(_fullUrl))
        ///     {
        ///         using (SPWeb web = site.OpenWeb())
        ///         {
        ///             _file = web.GetFile(_fullUrl);
        ///         }
        ///     }
        /// });
        /// 
        /// </summary>
        /// <param name="runCode">Delegate to run within try/catch</param>
        public static void Run(RunCode runCode)
        {
            // The overload without a handler therefore always rethrows after logging.
            Run(runCode, ThrowException);
        }

        /// <summary>
        /// TryCatch.Run will run the code as a delegate and log errors / rethrow
        /// 
        /// Use like:
        /// 
        /// TryCatch.Run(delegate
        /// {
        ///     _file = null;
        ///     using (SPSite site = new SPSite(_fullUrl))
        ///     {
        ///         using (SPWeb web = site.OpenWeb())
        ///         {
        ///             _file = web.GetFile(_fullUrl);
        ///         }
        ///     }
        /// }, delegate(Exception ex)
        /// {
        ///     throw ex;
        /// });
        /// </summary>
        /// <param name="runCode">Delegate to run within try/catch</param>
        /// <param name="catchCode">The code to run in te case of an exception</param>
        public static void Run(RunCode runCode, CatchCode catchCode)
        {
            try
            {
                runCode();
            }
            catch (Exception ex)
            {
                // Logging happens before the handler runs, so an exception is recorded even when
                // the handler swallows it or throws a different one.
                LoggingService.LogError(ex.ToString());
                // Whatever the handler throws leaves Run; if it returns normally the exception is
                // dropped and Run returns normally.
                catchCode(ex);
            }
        }

        /// <summary>
        /// Run a function and swallow any errors generated in the process
        /// 
        /// WARNING -- generally this isn't a good idea.  Even in the case of client code its better to
        /// throw the error and let the entire operation fail if something went wrong.  You shouldn't
        /// have partial results from an operation for the user.
        /// </summary>
        /// <param name="runCode">The code to run</param>
        public static void RunWithoutException(RunCode runCode)
        {
            // The empty handler swallows every exception once it has been logged.
            Run(runCode, delegate(Exception e)
            {

            });
        }

        /// <summary>
        /// Simple delegate for throwing an exception
        /// </summary>
        /// <param name="e">The exception to throw</param>
        public static void ThrowException(Exception e)
        {
            // "throw e" starts a new stack trace, so the original throw site survives only in the
            // text logged just before.
            throw e;
        }

        #endregion
    }
}
