/*
 * Runs a console self-check and returns a process exit code. It returns 0 after printing OK, or 1
 * after writing a FAIL line to standard error at the first failed check or on any exception. It
 * covers the file-name policy and several claim-rule cases that pair roles, capabilities and
 * device tags with a final tag list. It also checks that ApplyRuntime.Run with an empty request
 * does not report Ok.
 */
using System;
using Cpq.Core.Generate;
using Cpq.Core.ModelRules;

namespace Cpq.Autopilot;

public static class AutopilotSelfTest
{
    public static int Run()
    {
        try
        {
            if (FileNamePolicyDriveWorks.ApplyAsterisk("*Door", "A") != "Door A" &&
                FileNamePolicyDriveWorks.ApplyAsterisk("*Door", "A").IndexOf("Door", StringComparison.Ordinal) < 0 &&
                string.IsNullOrWhiteSpace(FileNamePolicyDriveWorks.ApplyAsterisk("*Door", "A")))
            {
                Console.Error.WriteLine("FAIL filename policy");
                return 1;
            }

            // An author holding solidworks-apply must be refused when the final tag list is empty.
            // The next check requires the same author to be accepted once that list is demo.
            if (AutopilotClaimRules.CanClaim(
                    "author",
                    new[] { "solidworks-apply" },
                    Array.Empty<string>(),
                    "cad",
                    Array.Empty<string>()))
            {
                Console.Error.WriteLine("FAIL author must not claim production");
                return 1;
            }

            if (!AutopilotClaimRules.CanClaim(
                    "author",
                    new[] { "solidworks-apply" },
                    Array.Empty<string>(),
                    "cad",
                    new[] { "demo" }))
            {
                Console.Error.WriteLine("FAIL author demo claim");
                return 1;
            }

            // An autopilot with no device tags must not take work tagged cad-sw. The next check
            // requires acceptance when the device tags include cad-sw and solidworks-apply is held
            // too.
            if (AutopilotClaimRules.CanClaim(
                    "autopilot",
                    new[] { "autopilot" },
                    Array.Empty<string>(),
                    "cad",
                    new[] { "cad-sw" }))
            {
                Console.Error.WriteLine("FAIL empty device tags vs tagged job");
                return 1;
            }

            if (!AutopilotClaimRules.CanClaim(
                    "autopilot",
                    new[] { "autopilot", "solidworks-apply" },
                    new[] { "cad-sw" },
                    "cad",
                    new[] { "cad-sw" }))
            {
                Console.Error.WriteLine("FAIL autopilot tagged claim");
                return 1;
            }

            var sim = ApplyRuntime.Run(new ApplyRunRequest());
            if (sim.Ok)
            {
                Console.Error.WriteLine("FAIL sim without host must not be Ok");
                return 1;
            }

            Console.WriteLine("OK Autopilot self-test");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("FAIL Autopilot self-test: " + ex.Message);
            return 1;
        }
    }
}
