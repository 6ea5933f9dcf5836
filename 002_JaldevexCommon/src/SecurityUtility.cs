/*
 * Runs code with SharePoint's access-denied redirect switched off and, optionally, with elevated
 * privileges. The elevated overloads build on each other. The list form opens its list by ID
 * inside the elevated web form, which reopens site and web by ID inside the plain elevated form,
 * which itself runs through RunWithoutAccessDenied.
 */
using System;
using Microsoft.SharePoint;

namespace Jaldevex.Common
{
    public static class SecurityUtility
    {
        #region Inner Type

        public delegate void CatchAccessDenied(UnauthorizedAccessException e);

        public delegate void RunWithElevatedPrivilegesOnList(SPList list);
        public delegate void RunWithElevatedPrivilegesOnWeb(SPWeb web);

        #endregion Inner Type

        #region Functions

        public static void RunWithElevatedPrivileges(
            SPSecurity.CodeToRunElevated secureCode
            )
        {
            RunWithoutAccessDenied(
                delegate { SPSecurity.RunWithElevatedPrivileges(secureCode); }
                );
        }

        public static void RunWithElevatedPrivileges(SPList list, RunWithElevatedPrivilegesOnList secureCode)
        {
            RunWithElevatedPrivileges(list.ParentWeb,
                delegate(SPWeb _web)
                {
                    // The list is looked up again by ID in the elevated web, so secureCode works
                    // on an object opened under elevated rights.
                    SPList _list = _web.Lists[list.ID];
                    secureCode(_list);
                });
        }

        public static void RunWithElevatedPrivileges(
            SPWeb web,
            RunWithElevatedPrivilegesOnWeb secureCode
            )
        {
            RunWithElevatedPrivileges(
                delegate
                {
                    // Site and web are reopened inside the elevated block so they carry its
                    // rights. Both are disposed when secureCode returns, so it must not keep the
                    // web or any object taken from it.
                    using (SPSite site = new SPSite(web.Site.ID))
                    {
                        using (SPWeb _web = site.OpenWeb(web.ID))
                        {
                            secureCode(_web);
                        }
                    }
                });
        }

        public static void RunWithoutAccessDenied(
            SPSecurity.CodeToRunElevated secureCode
            )
        {
            // ensure that if code secure throw UnauthorizedAccessException then not redirect to
            // Access Denied page
            bool catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
            // The earlier setting is restored in finally, even when secureCode throws.
            SPSecurity.CatchAccessDeniedException = false;

            try
            {
                secureCode();
            }
            finally
            {
                SPSecurity.CatchAccessDeniedException = catchAccessDeniedException;
            }
        }

        public static void RunWithoutAccessDenied(
            SPSecurity.CodeToRunElevated secureCode,
            CatchAccessDenied catchCode
            )
        {
            // ensure that if code secure throw UnauthorizedAccessException then not redirect to
            // Access Denied page
            bool catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
            SPSecurity.CatchAccessDeniedException = false;

            try
            {
                secureCode();
            }
            catch (UnauthorizedAccessException UnAuthorizedAccessError)
            {
                // Only an UnauthorizedAccessException goes to catchCode instead of propagating;
                // other exceptions still pass through after the setting is restored.
                catchCode(UnAuthorizedAccessError);
            }
            finally
            {
                SPSecurity.CatchAccessDeniedException = catchAccessDeniedException;
            }
        }

        #endregion Functions
    }
}
