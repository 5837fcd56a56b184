/*
 * Chooses the pairing call: a non-blank code is trimmed and sent to PairWithCodeAsync; otherwise
 * the device pairs by organisation and project id.
 */
using System.Threading.Tasks;

namespace Cpq.Cad
{
    public static class CadAxisPairing
    {
        public static Task<CadAxisClient.PairResult> RunAsync(
            CadAxisClient client,
            string code,
            string orgId,
            string projectId,
            string deviceName)
        {
            if (!string.IsNullOrWhiteSpace(code))
                return client.PairWithCodeAsync(code.Trim(), deviceName);
            return client.PairAsync(orgId, projectId, deviceName);
        }
    }
}
