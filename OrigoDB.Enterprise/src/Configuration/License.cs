/*
 * Parses a signed licence text into a list of licensed hosts and checks host names against that
 * list. FromLines verifies the signature over the non-blank lines other than the Signature line
 * before it reads any host, so an unverified text never yields a License. AllowsHost and ToString
 * then read only the resulting Hosts list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OrigoDB.Enterprise.Tools;

namespace OrigoDB.Enterprise.Configuration
{
    /// <summary>
    /// A licence text: lines "Hosts: host1, host2" and any others, then "Signature: HEX", a DSA
    /// signature (CryptoHelper) over the other lines joined by newlines. Only texts that verify
    /// against the public key below are accepted.
    /// </summary>
    [Serializable]
    public class License
    {
        private const string PublicKey =
            "06020000002200004453533100040000CBDF4317A82B820E3572F3C3C2C1C8A6D7259873153AE5F00479070B723628FDAFC897720495FB100E6DA2D677FD0155BEDBA08E427CA74BB3BC731913759665181809ADAFF65C485331C038DF8BEF06C39E2BBA7642FA7E211F066A82268057A8EA2F772DCF388B608045BFB0D7DCF9F592999B9AED6783FC44C45390AAC8A52B02F3D64C73D7ED575DEE05586F5F97A64869CDF4E3EAC22AB4129443D11209FCD4DECC07FAC725E1C7CED50556BD56490803BDDF67E50B209CA0A22C7BB4B7828BA0BE1E2A325C23AD093D806E5716ADC6BA9428898856A2ED2E9FCA9E8F5472ABE93EF68986C1AD662AFC5BFA78EC669E10A901CFABE44B219CD54D84D4B8CC0474BF5F30EE05764856E73E6265CCF58D77032C8612CF91E0B194FA02EF58455E09B221FFDC95AE2C5E8AF60EC8BB75255A483D8EE3AEB620B585E5016F579BC3C43754ECF0A96B4DC91251A0CC391DB22B47FD1EF1713D2EEB10069D307E56FAE4B8FDB2DB3491021022A726F9FA4F4D1AD653B5EE5E81CE1A731C10C105C68121DF87931ABB7FA7D531988F7B050267A780490500003DECDCC7C2D731A85B8357DE1F03474056DF3EC7";

        public License()
        {
            Hosts = new List<string>();
        }

        public List<string> Hosts { get; set; }

        public static License FromLines(string[] lines)
        {
            // Carriage returns are cut so that CRLF and LF files give the same signed text. Blank
            // lines are left out of both the signed data and the parse.
            var trimmed = lines.Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).ToList();
            // Single throws when there is no Signature line or more than one, so such a text fails
            // before verification.
            var signature = trimmed.Single(l => l.StartsWith("Signature:"));
            var data = trimmed.Where(l => l != signature).ToList();
            // Substring(10) skips the ten characters of "Signature:". The remaining lines are
            // joined with "\n" and no trailing newline, so the signer must have joined them the
            // same way.
            if (!CryptoHelper.SignatureIsValid(string.Join("\n", data), signature.Substring(10).Trim(), CryptoHelper.FromHex(PublicKey)))
                throw new InvalidOperationException("The license signature is not valid.");

            var license = new License();
            // Several Hosts lines add up. Substring(6) skips "Hosts:", and empty entries are
            // dropped, so "Hosts: a, ,b" gives a and b. Duplicates are kept.
            foreach (var line in data.Where(l => l.StartsWith("Hosts:")))
                license.Hosts.AddRange(line.Substring(6).Split(',').Select(h => h.Trim()).Where(h => h.Length > 0));
            return license;
        }

        public bool AllowsHost(string host)
        {
            // Whole-name match ignoring case, so an empty list allows no host.
            return Hosts.Any(h => string.Equals(h, host, StringComparison.OrdinalIgnoreCase));
        }

        public override string ToString()
        {
            // Writes only the Hosts line, with no signature, so this text would not pass
            // FromLines.
            return "Hosts: " + string.Join(", ", Hosts);
        }
    }
}
