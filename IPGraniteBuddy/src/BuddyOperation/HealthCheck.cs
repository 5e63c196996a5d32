using System;
using BuddyData;
using BuddyData.Algorithms;
using BuddyData.PKI;

namespace BuddyOperation
{
    /// <summary>
    /// The hints the main window shows beside the dialogs that can mend what they point at.
    /// </summary>
    public static class HealthCheck
    {
        public enum HealthCheckIDs
        {
            NoConnectionToken,      // no profile held by a certificate: nothing to connect with
            CertificateProblem,     // a certificate is not OK: expiring, expired, missing, without trust anchor or partly migrated
            AlgorithmMissing,       // a custom algorithm's binary is missing
            UpdateAvailable,        // a software update is downloaded, or can be downloaded now
        }

        /// <summary>
        /// Checks each condition.
        /// </summary>
        /// <returns>one flag per HealthCheckIDs, true where the hint is to be shown</returns>
        public static bool[] CheckHealth()
        {
            // Indexed by casting HealthCheckIDs, so its members must keep their default values 0
            // to n-1 in declaration order.
            bool[] hints = new bool[Enum.GetNames(typeof(HealthCheckIDs)).Length];

            // An exception ends all further checks: flags already set stay true, and the remaining
            // ones stay false.
            try
            {
                hints[(int)HealthCheckIDs.NoConnectionToken] = IPGSystemCollection.Instance.getConnectionTokens().Count == 0;

                foreach (BuddyCertificate cert in CertificateCollection.Instance)
                {
                    string status_text;
                    // One certificate that is not OK is enough to raise the hint; the status text
                    // is not used here.
                    if (CertificateCollection.Instance.getStatus(cert, out status_text) != CertificateOperations.CertificateStatuses.OK)
                    {
                        hints[(int)HealthCheckIDs.CertificateProblem] = true;
                    }

                    // Algorithms are checked for every certificate, including those whose status
                    // is OK.
                    foreach (Algorithm alg in cert.getAlgorithmStore())
                    {
                        if (!AlgorithmCollection.GetBinaryStatus(alg.BuiltIn, alg.BinFileName))
                        {
                            hints[(int)HealthCheckIDs.AlgorithmMissing] = true;
                        }
                    }
                }

                BuddySettings.SWUpdateStates update_state = BuddySettings.Instance.SWUpdateState;
                // Waiting only counts when a download is possible now.
                hints[(int)HealthCheckIDs.UpdateAvailable] = update_state == BuddySettings.SWUpdateStates.Downloaded ||
                    (update_state == BuddySettings.SWUpdateStates.Waiting && Update.IsDownloadPossible());
            }
            catch { }

            return hints;
        }
    }
}
