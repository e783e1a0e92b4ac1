/*
 * Lets the runtime load the Roslyn compiler assemblies and System.Collections.Immutable from the
 * application folder when normal probing fails. InstallAssemblyResolver hooks the AppDomain's
 * AssemblyResolve event once. The handler answers only for its listed names and returns null for
 * every other request, so the runtime goes on with its usual failure for those.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;

using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.SemanticMerge
{
    internal static class RoslynAssemblyResolver
    {
        static readonly List<string> mRoslynAssemblies =
            new List<string>()
            {
                "Microsoft.CodeAnalysis.dll",
                "Microsoft.CodeAnalysis.Workspaces.dll",
                "Microsoft.CodeAnalysis.CSharp.dll",
                "Microsoft.CodeAnalysis.CSharp.Workspaces.dll",
                "Microsoft.CodeAnalysis.VisualBasic.dll",
                "Microsoft.CodeAnalysis.VisualBasic.Workspaces.dll",
            };

        static readonly ILog mLog = LogManager.GetLogger("RoslynAssemblyResolver");

        internal static void InstallAssemblyResolver()
        {
            // mIsInstalled is set in the finally block, so later calls return here even if
            // subscribing threw.
            if (mIsInstalled)
                return;

            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolve;
            }
            finally
            {
                mIsInstalled = true;
            }
        }

        static Assembly AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // A full display name is reduced to its simple name and given the .dll suffix, so
            // version and culture play no part in the match.
            string shortName = new AssemblyName(args.Name).Name;

            if (!shortName.EndsWith(".dll"))
                shortName += ".dll";

            if (IsResolverOwnerOf(shortName))
            {
                mLog.DebugFormat("AssemblyResolve request '{0}'", args.Name);

                string fullNameToResolve = Path.Combine(
                    ApplicationLocation.GetAppPath(), shortName);

                mLog.DebugFormat("Loaded assembly from '{0}'", fullNameToResolve);

                // Whatever file of that name sits in the application folder is loaded, regardless
                // of the version requested.
                return Assembly.LoadFrom(fullNameToResolve);
            }

            return null;
        }

        static bool IsResolverOwnerOf(string assemblyName)
        {
            if (assemblyName == "System.Collections.Immutable.dll")
                return true;

            if (mRoslynAssemblies.Contains(assemblyName))
                return true;

            return false;
        }

        static bool mIsInstalled;
    }
}
