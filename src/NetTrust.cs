/*
 * Installs a process-wide HTTPS certificate check and provides member lookups against the POS API.
 * Validate accepts what the platform already accepts. It rejects a name mismatch or a missing
 * certificate and tolerates chains whose only problem is an unchecked revocation status. In every
 * other case it rebuilds the chain with the embedded certificates, requires the top certificate to
 * match one of three pinned thumbprints, and refuses time or structural errors. Each rejection
 * writes a key into the shared static FailureKey. Members sends the shop fields plus the keyword
 * through PosClient, and From maps each JSON record to a MemberCard.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;

namespace DalriBex.Retail
{
    // ISRG ("Let's Encrypt") 证书链。Windows/.NET 的根信任存储可能落后于证书演进，
    // 会让本来有效的 API 证书被判定为不受信任。这里把 ISRG 根、交叉签名根和中间证书
    // 放进额外存储重新建链，并用链顶证书的指纹固定到这几个 ISRG 根。

    internal static class NetTrust
    {
        /// <summary>
        /// SHA-1 thumbprints as uppercase hex without spaces, the format Pinned normalises to
        /// before comparing them with the top of the rebuilt chain.
        /// </summary>
        private const string IsrgRootX1 = "CABD2A79A1076A31F21D253635CB039D4329A5E8";
        private const string RootYr = "C5F111DA84F7DEF8E6F3F99F8F5F36FF85BAB1B1";
        private const string RootYrByX1 = "AB9D0263244DD0326EB67015705A667E79CFE998";
        /// <summary>
        /// Base64 DER certificates, decoded only once, in Extra, and offered to the chain builder
        /// as extra candidates; only the three thumbprint constants decide trust.
        /// </summary>
        private const string IsrgRootX1B64 =
            "MIIFazCCA1OgAwIBAgIRAIIQz7DSQONZRGPgu2OCiwAwDQYJKoZIhvcNAQELBQAwTzEL" +
            "MAkGA1UEBhMCVVMxKTAnBgNVBAoTIEludGVybmV0IFNlY3VyaXR5IFJlc2VhcmNoIEdy" +
            "b3VwMRUwEwYDVQQDEwxJU1JHIFJvb3QgWDEwHhcNMTUwNjA0MTEwNDM4WhcNMzUwNjA0" +
            "MTEwNDM4WjBPMQswCQYDVQQGEwJVUzEpMCcGA1UEChMgSW50ZXJuZXQgU2VjdXJpdHkg" +
            "UmVzZWFyY2ggR3JvdXAxFTATBgNVBAMTDElTUkcgUm9vdCBYMTCCAiIwDQYJKoZIhvcN" +
            "AQEBBQADggIPADCCAgoCggIBAK3oJHP0FDfzm54rVygch77ct984kIxuPOZXoHj3dcKi" +
            "/vVqbvYATyjb3miGbESTtrFj/RQSa78f0uoxmyF+0TM8ukj13Xnfs7j/EvEhmkvBioZx" +
            "aUpmZmyPfjxwv60pIgbz5MDmgK7iS4+3mX6UA5/TR5d8mUgjU+g4rk8Kb4Mu0UlXjIB0" +
            "ttov0DiNewNwIRt18jA8+o+u3dpjq+sWT8KOEUt+zwvo/7V3LvSye0rgTBIlDHCNAymg" +
            "4VMk7BPZ7hm/ELNKjD+Jo2FR3qyHB5T0Y3HsLuJvW5iB4YlcNHlsdu87kGJ55tukmi8m" +
            "xdAQ4Q7e2RCOFvu396j3x+UCB5iPNgiV5+I3lg02dZ77DnKxHZu8A/lJBdiB3QW0KtZB" +
            "6awBdpUKD9jf1b0SHzUvKBds0pjBqAlkd25HN7rOrFleaJ1/ctaJxQZBKT5ZPt0m9STJ" +
            "EadaqUyxAH0ahmbWnOlFuhjuefXKnEgV4We0+UXgVCwOPjdAvBbI+e0ocS3MFEvzG6uB" +
            "QE3xDk3SzynTnjh8BCNAw1FtxNrQHusEwMFxIt4I7mKZ9YIqioymCzLq9gwQbooMDQaH" +
            "WBfEbwrbwqHyGO0aoSCqI3Haadr8faqU9GY/rOPNk3sgrDQoo//fb4hVC1CLQJ13hef4" +
            "Y53CIrU7m2Ys6xt0nUW7/vGT1M0NPAgMBAAGjQjBAMA4GA1UdDwEB/wQEAwIBBjAPBgNV" +
            "HRMBAf8EBTADAQH/MB0GA1UdDgQWBBR5tFnme7bl5AFzgAiIyBpY9umbbjANBgkqhkiG" +
            "9w0BAQsFAAOCAgEAVR9YqbyyqFDQDLHYGmkgJykIrGF1XIpu+ILlaS/V9lZLubhzEFnT" +
            "IZd+50xx+7LSYK05qAvqFyFWhfFQDlnrzuBZ6brJFe+GnY+EgPbk6ZGQ3BebYhtF8GaV" +
            "0nxvwuo77x/Py9auJ/GpsMiu/X1+mvoiBOv/2X/qkSsisRcOj/KKNFtY2PwByVS5uCbM" +
            "iogziUwthDyC3+6WVwW6LLv3xLfHTjuCvjHIInNzktHCgKQ5ORAzI4JMPJ+GslWYHb4p" +
            "howim57iaztXOoJwTdwJx4nLCgdNbOhdjsnvzqvHu7UrTkXWStAmzOVyyghqpZXjFaH3" +
            "pO3JLF+l+/+sKAIuvtd7u+Nxe5AW0wdeRlN8NwdCjNPElpzVmbUq4JUagEiuTDkHzsxH" +
            "pFKVK7q4+63SM1N95R1NbdWhscdCb+ZAJzVcoyi3B43njTOQ5yOf+1CceWxG1bQVs5Zu" +
            "fpsMljq4Ui0/1lvh+wjChP4kqKOJ2qxq4RgqsahDYVvTH9w7jXbyLeiNdd8XM2w9U/t7" +
            "y0Ff/9yi0GE44Za4rF2LN9d11TPAmRGunUHBcnWEvgJBQl9nJEiU0Zsnvgc/ubhPgXRR" +
            "4Xq37Z0j4r7g1SgEEzwxA57demyPxgcYxn/eR44/KJ4EBs+lVDR3veyJm+kXQ99b21/+" +
            "jh5Xos1AnX5iItreGCc=";
        private const string RootYrB64 =
            "MIIFKTCCAxGgAwIBAgIRAOxGNJNgz0sP+KmC2Tqpyj0wDQYJKoZIhvcNAQELBQAwLjEL" +
            "MAkGA1UEBhMCVVMxDTALBgNVBAoTBElTUkcxEDAOBgNVBAMTB1Jvb3QgWVIwHhcNMjUw" +
            "OTAzMDAwMDAwWhcNNDUwOTAyMjM1OTU5WjAuMQswCQYDVQQGEwJVUzENMAsGA1UEChME" +
            "SVNSRzEQMA4GA1UEAxMHUm9vdCBZUjCCAiIwDQYJKoZIhvcNAQEBBQADggIPADCCAgoC" +
            "ggIBANvGJnN78CTJdWL3+eGfsLN5TrNBJs+VH9hRXqRbwxu9sGNiB0BD1fcOxbSUQCJI" +
            "M1xE13Db+5Cw1w0s0EBYsvuIP/6joF0w8cuImbgR1OGgYbSQ4OpzI+DG8SGuTlcE873O" +
            "CS+kh3srlo6vl43M5OJg4Aeo1sfHp6kTJDoIiFBNJAY+OKfX/FUvYKuhjT+no49lmqmu" +
            "pSBI5PkBQiqrEGtWU5uxU/cQWHGu8jSjFBznZqvbNPLMXMLFxCb3WTfrJBXXjqvWG+v4" +
            "bjzxjjeAtOlU7qarRDvNOyAuQYLln904M+faKx8hnLCpJ15ZqaEgcNlY+9MMWcC5yvL2" +
            "A2j3l9+2buggZX+dOE91zYmIdawTvSZuVvlbRrAlLxIB6pwMBjneXCjYQ8+3BCCjssbS" +
            "NpZU3hTcBDdhfAlEDlYr6pEatnMdmDT5BqnKC92bd0EhM1fbLHioLccLCuievT8ZkPhZ" +
            "rq7Mii7gNXAcUEAR8+lzYal+9zTg7C5DALyVOeG/CqfRAMn1KSHCR0NSA6P8tn/mGRln" +
            "Cct5rtVCLnVySVpU6H1qGg3DgTOuskf8eahTMiYbI5ezPJmO5ertalskQ1utp74+eDy9" +
            "2PI4ftHKTbq9IWhH4YZKh3WnJEIt+oQvlYZbY8tpEroKrFB6PFGzrJIDRyts4HqvuH52" +
            "RFj2zv/BAgMBAAGjQjBAMA4GA1UdDwEB/wQEAwIBBjAPBgNVHRMBAf8EBTADAQH/MB0G" +
            "A1UdDgQWBBTe51tg0CJtQCh9Pw0B/qS1UrRRlDANBgkqhkiG9w0BAQsFAAOCAgEAWHnf" +
            "713Bdkq7t5yN2dNIgQakUb94X9WuyhMEHHkgx4oDpSUlnG0w4g94MoqaEUE31ZjRLU7L" +
            "5LD1g9ujFHTQu8AD215AHMVQFbm6j8hQxdXHAzDajFNQnOlDJrLjzIx176oyAjvUtejZ" +
            "x2NNmdb5fd0WGVGsCdoAJ3N8ozo7ajE8t6vfxStZb4BQ9WYJGHUDrv2Ni5tJF6CNiPnl" +
            "zs3BUfECRbE4JSk+jvy8+VoGiFE8qsH/j78x2fjgQhAQFV7P7ZxydBTZ1wEkNpZNW2qn" +
            "aK1SKBLa+xf6E06YRIq5uaI+HWH8SY1y5VbRgzq40EKg3yxP06fz+uYAUIFJoLNfhwRC" +
            "c3Q6pQVuMX3yAjHAes4gk4moGcLQ5p7HAh39yeylZc1J41sx/jKwLIkPE6Rr1Nf4pxds" +
            "xf9SA4yOEiAkDgq04DVxn8hgYFdUtBCuiuVC2heAEiqVEa+8QZjuw8Gj0EbHXcRd1nIn" +
            "vGqRS1o9Is7YBdQN57X1AYveGBNNqjICSb7cawuw1EawTDrs13VUlJVEsbQ0/O/1aaV7" +
            "3mCdOQ8azqL2KTv1Ewu1xbquE2S+kdQUTo9TUwat3wUA6cwXh1EfpS/3fJ0aGah5hdpR" +
            "yoCLDlsSn8tkrjMfFFX0viC+GxHcsI1ANRYvqSFC2X1VRZfDg+wD6E21BccmifG4yWc=";
        private const string RootYrByX1B64 =
            "MIIF9DCCA9ygAwIBAgIRAPJLbRf52a18scn+p4eCaZ8wDQYJKoZIhvcNAQELBQAwTzEL" +
            "MAkGA1UEBhMCVVMxKTAnBgNVBAoTIEludGVybmV0IFNlY3VyaXR5IFJlc2VhcmNoIEdy" +
            "b3VwMRUwEwYDVQQDEwxJU1JHIFJvb3QgWDEwHhcNMjYwNTEzMDAwMDAwWhcNMzIwOTAy" +
            "MjM1OTU5WjAuMQswCQYDVQQGEwJVUzENMAsGA1UEChMESVNSRzEQMA4GA1UEAxMHUm9v" +
            "dCBZUjCCAiIwDQYJKoZIhvcNAQEBBQADggIPADCCAgoCggIBANvGJnN78CTJdWL3+eGf" +
            "sLN5TrNBJs+VH9hRXqRbwxu9sGNiB0BD1fcOxbSUQCJIM1xE13Db+5Cw1w0s0EBYsvuI" +
            "P/6joF0w8cuImbgR1OGgYbSQ4OpzI+DG8SGuTlcE873OCS+kh3srlo6vl43M5OJg4Aeo" +
            "1sfHp6kTJDoIiFBNJAY+OKfX/FUvYKuhjT+no49lmqmupSBI5PkBQiqrEGtWU5uxU/cQ" +
            "WHGu8jSjFBznZqvbNPLMXMLFxCb3WTfrJBXXjqvWG+v4bjzxjjeAtOlU7qarRDvNOyAu" +
            "QYLln904M+faKx8hnLCpJ15ZqaEgcNlY+9MMWcC5yvL2A2j3l9+2buggZX+dOE91zYmI" +
            "dawTvSZuVvlbRrAlLxIB6pwMBjneXCjYQ8+3BCCjssbSNpZU3hTcBDdhfAlEDlYr6pEa" +
            "tnMdmDT5BqnKC92bd0EhM1fbLHioLccLCuievT8ZkPhZrq7Mii7gNXAcUEAR8+lzYal+" +
            "9zTg7C5DALyVOeG/CqfRAMn1KSHCR0NSA6P8tn/mGRlnCct5rtVCLnVySVpU6H1qGg3D" +
            "gTOuskf8eahTMiYbI5ezPJmO5ertalskQ1utp74+eDy92PI4ftHKTbq9IWhH4YZKh3Wn" +
            "JEIt+oQvlYZbY8tpEroKrFB6PFGzrJIDRyts4HqvuH52RFj2zv/BAgMBAAGjgeswgegw" +
            "DgYDVR0PAQH/BAQDAgEGMBMGA1UdJQQMMAoGCCsGAQUFBwMBMA8GA1UdEwEB/wQFMAMB" +
            "Af8wHQYDVR0OBBYEFN7nW2DQIm1AKH0/DQH+pLVStFGUMB8GA1UdIwQYMBaAFHm0WeZ7" +
            "tuXkAXOACIjIGlj26ZtuMDIGCCsGAQUFBwEBBCYwJDAiBggrBgEFBQcwAoYWaHR0cDov" +
            "L3gxLmkubGVuY3Iub3JnLzATBgNVHSAEDDAKMAgGBmeBDAECATAnBgNVHR8EIDAeMByg" +
            "GqAYhhZodHRwOi8veDEuYy5sZW5jci5vcmcvMA0GCSqGSIb3DQEBCwUAA4ICAQA8spSI" +
            "95KKfn2W6GMmDpHBJSPaLbsS3W93cijJCRCYAc1fsJgL1FIL7C0C9ecPOdcwB2fi0Dk2" +
            "p94j9iTJCxmt5CFSKLRWwnXT2MMSXexVxqoVB79BdWPxVXETkVme/qYSAuKVHh5Ps+5B" +
            "ixgmwS1JkjSAc+MfrUbNssVEEnH0aEiAh+rotXAVJSP/Ye7LJPEwD9DWG72vVWbhAcuO" +
            "f5OLjz57Ctk7MgQHynZ7+PlHJtajroCaIbtCr6tcZZaAwUQm+jQyeWdV+2hv9deOYFmK" +
            "eQyjjcSrN5Nadrw+L9DZJLbA1HqeNvLhBgqpP0fvJq2N6EtD574N6eMI7uMsJTnji2UD" +
            "z9el5XLSv9fqJMuDQtYVb2oTNoKpoUqhxPVC0aq4eG5MESaIdn8b5ZGSSeAJLMHXljEd" +
            "lNza+ncfkviXk1POLnnFdvx8/gk6M374WbLWFXw8N141B/Rl/tINGfl1TxOIiqtiMYkL" +
            "02RSGb1kq34BL9NPP27zRGMuHGnzS3hFIrRTfKxrzUZ9RzQWzEG3K6fJ3r2nqSltkeyt" +
            "is9DIBoFY9VmVyjLM71DMi+y1+TRSJVClEMwvA4yL++7q9XZx5r5wBRWB4kQTKH5qyoZ" +
            "nDw7iiuh1lIDyDFx8r7i9vIJU5HS3moZLkYWAOilMaV9N56A9Bgb6dNcHkvg3NoaYA==";
        // YR1 中间证书，由 Root YR 签发。
        private const string Yr1B64 =
            "MIIE2zCCAsOgAwIBAgIRAKICU/FfJpHAXcHOE7m8yk4wDQYJKoZIhvcNAQELBQAwLjEL" +
            "MAkGA1UEBhMCVVMxDTALBgNVBAoTBElTUkcxEDAOBgNVBAMTB1Jvb3QgWVIwHhcNMjUw" +
            "OTAzMDAwMDAwWhcNMjgwOTAyMjM1OTU5WjAzMQswCQYDVQQGEwJVUzEWMBQGA1UEChMN" +
            "TGV0J3MgRW5jcnlwdDEMMAoGA1UEAxMDWVIxMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8A" +
            "MIIBCgKCAQEAoVi8X2xCYgMXvJxNPKp/oF13UMgmPABB07VCLNDtoXmt9luEZNJSBV10" +
            "VyT1Pz6LD8Zq1d2gc43WNl1AdRrj4sEnazbOiz0nPpmGBp2hui49oZtDIY6wdKeZAi5B" +
            "bNU20CH6RSBBMLSQ9cXrH8dxdv4PAJ45ssGML68USE3BsjC2a6cAN9L5CgXVIQi5tfNi" +
            "TPoFZZ3S0OlXqLmmtdV95udWAb5b6e/F49DiCsH0Y00Ag72BVIb1hzynmKe+X0mERBTt" +
            "sb3BwmpV9ipeBjMLoR/D9cHxHQCWoi5lTmXwY015J5rGelz1nZjJuxc2kioaX29XJBnh" +
            "MkP531rSdG5uMwIDAQABo4HuMIHrMA4GA1UdDwEB/wQEAwIBhjATBgNVHSUEDDAKBggr" +
            "BgEFBQcDATASBgNVHRMBAf8ECDAGAQH/AgEAMB0GA1UdDgQWBBQfLzW+RhSCzUCxrnks" +
            "VXj699Ro+zAfBgNVHSMEGDAWgBTe51tg0CJtQCh9Pw0B/qS1UrRRlDAyBggrBgEFBQcB" +
            "AQQmMCQwIgYIKwYBBQUHMAKGFmh0dHA6Ly95ci5pLmxlbmNyLm9yZy8wEwYDVR0gBAww" +
            "CjAIBgZngQwBAgEwJwYDVR0fBCAwHjAcoBqgGIYWaHR0cDovL3lyLmMubGVuY3Iub3Jn" +
            "LzANBgkqhkiG9w0BAQsFAAOCAgEA0+zvMq3kHig1ddTmmm+RibTr9/RpX7k4buanMMRq" +
            "bV/yIvP82zAHN3mvaw+cASuVsdpd0ikjhr4hnhJQLQOzOp2ccKrsdGOAgo0vddeISFAq" +
            "EWEV4lmUM3vFF796up+bSgmJ1u6RupDCMxDgF8M3eLvGuj6L0lu3zkQ0KuQLnKxLtB0o" +
            "Qqn1Idg5CuuGpMvQzk29Pa3D/qHurc0EIM9SxukQuJqq63lxsYyRQFU8yMBOhq1w5Lbf" +
            "aWNRrz1uklOfI/pYkAb2E2MTZrAMQkBIE2S8Jt1F8gRc96o/xOsrgvSka84AisX6xq1l" +
            "z1Z7jGvrnXc4TMcjxZTjiTaihcYI1JIXZiLtEMSCa5l3cu8YWd6zdLRQlqRdclVjuQfN" +
            "HawRJ6GWlkK0QJosivTKwdBw3KxEtzGo8yMHERbsy57gP1UXHOMcmZYQC0gtyR3Sxfen" +
            "IM/MxC3Ia2Ypab/kQ/CTnlIn2KQ5JUC6NYrGCbhFN9bp5lKJStEwCUnLpntcrXk5XVDC" +
            "Nv/5RyWpRThkGOV7GetKkQ0qAY8hCzWK6oqnAhDZcjlYVdWfqOw3DIOX6EDNBgAqHarR" +
            "VxyF9QZdOaXSyPJ0ueD2BYJEBgaCGQ8rAaU/Qc123V5LTXDZW4CcsPBDyhy4v+c8hClA" +
            "yw/IkJlfBqxB9D+/wvIMHgECZ4ptP6o=";

        /// <summary>
        /// Lazily filled by Extra under Gate and then reused by every later validation; once set it
        /// is never replaced.
        /// </summary>
        private static X509Certificate2[] bag;
        /// <summary>
        /// Key of the most recent rejection; successful validations leave it unchanged, and all
        /// concurrent callbacks write the same field.
        /// </summary>
        public static string FailureKey;

        /// <summary>
        /// Validity-period problems; they map to "win_clock" so a wrong local clock is reported
        /// apart from a bad certificate.
        /// </summary>
        private const X509ChainStatusFlags TimeFlags =
            X509ChainStatusFlags.NotTimeValid | X509ChainStatusFlags.NotTimeNested |
            X509ChainStatusFlags.CtlNotTimeValid;
        /// <summary>
        /// Statuses meaning revocation could not be checked, as opposed to Revoked; OnlyRevocation
        /// tolerates chains that carry only these.
        /// </summary>
        private const X509ChainStatusFlags RevocationFlags =
            X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation;
        /// <summary>
        /// UntrustedRoot is left out on purpose: a rebuilt chain ending at an embedded root that is
        /// not in the machine store still carries it, and the pin takes its place. PartialChain is
        /// included, so a chain that never reaches a root fails.
        /// </summary>
        private const X509ChainStatusFlags BadFlags =
            X509ChainStatusFlags.Revoked | X509ChainStatusFlags.NotSignatureValid |
            X509ChainStatusFlags.NotValidForUsage | X509ChainStatusFlags.Cyclic |
            X509ChainStatusFlags.InvalidBasicConstraints | X509ChainStatusFlags.PartialChain |
            X509ChainStatusFlags.CtlNotSignatureValid | X509ChainStatusFlags.CtlNotValidForUsage;


        /// <summary>
        /// Changes ServicePointManager globally, so it affects every later HTTP request in the
        /// process and must run before the first one.
        /// </summary>
        public static void Enable()
        {
            // Setting an unsupported protocol combination throws NotSupportedException; swallowing
            // it keeps the previous protocol setting.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; }
            catch { }
            // POST bodies go out at once instead of waiting for a 100-Continue reply.
            ServicePointManager.Expect100Continue = false;
            // Replaces any earlier callback for all HTTPS connections made through
            // ServicePointManager.
            ServicePointManager.ServerCertificateValidationCallback = Validate;
        }

        /// <summary>
        /// Order matters: the name mismatch is tested first, so a certificate that also has chain
        /// errors reports "win_cert_name". Example: errors is RemoteCertificateChainErrors and the
        /// chain status holds only RevocationStatusUnknown, so the connection is accepted at once,
        /// before any rebuild.
        /// </summary>
        private static bool Validate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (errors == SslPolicyErrors.None) return true;
            if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
            {
                FailureKey = "win_cert_name";
                return false;
            }
            if ((errors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0 || certificate == null)
            {
                FailureKey = "win_cert";
                return false;
            }
            // Nothing else is wrong with the platform's chain here, so the rebuild is skipped.
            if (OnlyRevocation(chain)) return true;

            try
            {
                // NoCheck stops revocation statuses from coming back in the rebuilt chain.
                // AllowUnknownCertificateAuthority lets Build succeed when the chain ends at an
                // embedded root not in the machine store, leaving trust to the pin.
                X509Chain verifier = new X509Chain();
                verifier.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                verifier.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                X509Certificate2[] extra = Extra();
                for (int i = 0; i < extra.Length; i++) verifier.ChainPolicy.ExtraStore.Add(extra[i]);
                // The certificates the server sent, including any intermediates, become candidates
                // too; chain can be null, in which case only the embedded set is offered.
                if (chain != null)
                {
                    X509ChainElementEnumerator e = chain.ChainElements.GetEnumerator();
                    while (e.MoveNext())
                    {
                        verifier.ChainPolicy.ExtraStore.Add(e.Current.Certificate);
                    }
                }
                // Build needs an X509Certificate2, so the callback's X509Certificate is wrapped.
                X509Certificate2 cert = new X509Certificate2(certificate);
                // With an unknown root allowed, a failed build comes from the remaining errors; an
                // expired or not-yet-valid element turns into "win_clock", anything else into
                // "win_cert".
                if (!verifier.Build(cert))
                {
                    FailureKey = Has(verifier, TimeFlags) ? "win_clock" : "win_cert";
                    return false;
                }
                // The last element is the root end of the chain, so only chains that terminate at
                // one of the three pinned roots pass.
                if (verifier.ChainElements.Count == 0 ||
                    !Pinned(verifier.ChainElements[verifier.ChainElements.Count - 1].Certificate.Thumbprint))
                {
                    FailureKey = "win_cert";
                    return false;
                }
                // The status is checked again after a successful build: time problems first, so
                // they keep the clock key rather than falling into BadFlags.
                if (Has(verifier, TimeFlags))
                {
                    FailureKey = "win_clock";
                    return false;
                }
                if (Has(verifier, BadFlags))
                {
                    FailureKey = "win_cert";
                    return false;
                }
                return true;
            }
            catch
            {
                // Any exception, such as a certificate that fails to decode in Extra or a failure
                // inside Build, rejects the connection.
                FailureKey = "win_cert";
                return false;
            }
        }

        /// <summary>
        /// True only if at least one status entry is set and every set entry is made only of
        /// RevocationFlags bits. Example: [RevocationStatusUnknown, OfflineRevocation] gives true,
        /// [RevocationStatusUnknown|UntrustedRoot] gives false, and an empty or null status gives
        /// false.
        /// </summary>
        private static bool OnlyRevocation(X509Chain chain)
        {
            if (chain == null || chain.ChainStatus == null || chain.ChainStatus.Length == 0) return false;
            bool found = false;
            for (int i = 0; i < chain.ChainStatus.Length; i++)
            {
                X509ChainStatusFlags f = chain.ChainStatus[i].Status;
                if (f == X509ChainStatusFlags.NoError) continue;
                if ((f & ~RevocationFlags) != 0) return false;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Reads the chain's overall ChainStatus, not each element's, and is true as soon as any
        /// entry shares a bit with flags.
        /// </summary>
        private static bool Has(X509Chain chain, X509ChainStatusFlags flags)
        {
            if (chain.ChainStatus == null) return false;
            for (int i = 0; i < chain.ChainStatus.Length; i++)
            {
                if ((chain.ChainStatus[i].Status & flags) != 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Spaces are stripped and letters uppercased, so a spaced or lowercase thumbprint still
        /// matches; null or empty never matches.
        /// </summary>
        private static bool Pinned(string thumb)
        {
            if (string.IsNullOrEmpty(thumb)) return false;
            thumb = thumb.Replace(" ", "").ToUpperInvariant();
            return thumb == IsrgRootX1 || thumb == RootYr || thumb == RootYrByX1;
        }

        /// <summary>
        /// Double-checked lazy initialisation: the outer test skips the lock once bag is set, and
        /// the inner test stops a second thread from decoding again. If decoding throws, bag stays
        /// null and the next call retries.
        /// </summary>
        private static X509Certificate2[] Extra()
        {
            if (bag != null) return bag;
            lock (Gate)
            {
                if (bag != null) return bag;
                bag = new X509Certificate2[] {
                    new X509Certificate2(Convert.FromBase64String(IsrgRootX1B64)),
                    new X509Certificate2(Convert.FromBase64String(RootYrB64)),
                    new X509Certificate2(Convert.FromBase64String(RootYrByX1B64)),
                    new X509Certificate2(Convert.FromBase64String(Yr1B64))
                };
                return bag;
            }
        }

        private static readonly object Gate = new object();
    }




    // ------------------------------------------------------------- members (会员)

    internal static class Members
    {
        // 精确查会员：按卡号 / 手机号查。
        public static MemberCard Lookup(string keyword)
        {
            // Null is treated as empty; the trimmed keyword is what gets sent.
            keyword = keyword == null ? "" : keyword.Trim();
            if (keyword.Length == 0) throw new ApiException(Lang.T("win_member_hint"));
            Dictionary<string, string> fields = PosClient.ShopFields();
            // The same keyword goes under three field names, so the server can match it as a card
            // number or a phone number.
            fields["cardnumber"] = keyword;
            fields["phone"] = keyword;
            fields["mobile"] = keyword;
            JObject root = PosClient.PostForm("api/supermarket/getmemberDetails", fields);
            if (!PosClient.Ok(root)) throw new ApiException(PosClient.Msg(root));
            // data may be a single object or an array; for an array only the first record is used,
            // and an empty array counts as not found.
            JToken data = root["data"];
            if (data is JArray)
            {
                JArray arr = (JArray)data;
                data = arr.Count == 0 ? null : arr[0];
            }
            if (data == null) throw new ApiException(Lang.L("没有这个会员", "沒有這個會員", "Member not found"));
            return From(data);
        }

        // 结账里挂会员：先查 getCustomBlock，没命中或失败再回退到普通会员查询。
        public static MemberCard ResolveCheckout(string keyword)
        {
            // Repeats the empty-keyword check so the custom endpoint is never called with a blank
            // value; Lookup trims and checks again.
            keyword = keyword == null ? "" : keyword.Trim();
            if (keyword.Length == 0) throw new ApiException(Lang.T("win_member_hint"));
            Dictionary<string, string> fields = PosClient.ShopFields();
            fields["cardnumber"] = keyword;
            fields["phone"] = keyword;
            fields["mobile"] = keyword;
            // Any failure here, whether network, server or mapping, is swallowed, and so is a
            // non-array or empty data, all falling back to Lookup, whose own errors reach the
            // caller.
            try
            {
                JObject root = PosClient.PostForm("api/Supermarket/getCustomBlock", fields);
                if (PosClient.Ok(root))
                {
                    JArray arr = root["data"] as JArray;
                    if (arr != null && arr.Count > 0) return From(arr[0]);
                }
            }
            catch { /* 自定义拦截失败：回退普通会员查询 */ }
            return Lookup(keyword);
        }

        // 结账挂会员的模糊搜索：关键词至少 2 位才查。
        public static List<MemberCard> Search(string keyword)
        {
            List<MemberCard> list = new List<MemberCard>();
            // Fewer than two characters after trimming returns an empty list without a request,
            // e.g. " 7 ".
            if (string.IsNullOrWhiteSpace(keyword) || keyword.Trim().Length < 2) return list;
            Dictionary<string, string> fields = PosClient.ShopFields();
            fields["keyword"] = keyword.Trim();
            JObject root = PosClient.PostForm("api/Supermarket/searchMembers", fields);
            // A server failure throws instead of returning an empty list, so callers can tell "no
            // match" from "error".
            if (!PosClient.Ok(root)) throw new ApiException(PosClient.Msg(root));
            JArray data = root["data"] as JArray;
            if (data == null) return list;
            foreach (JToken it in data) list.Add(From(it));
            return list;
        }

        /// <summary>
        /// Keeps the first 3 and last 4 characters and stars the rest: "12345678901" (11 chars)
        /// becomes "123****8901". Exactly 7 characters leaves nothing starred, shorter input comes
        /// back unchanged, and null becomes "".
        /// </summary>
        public static string MaskPhone(string phone)
        {
            if (string.IsNullOrEmpty(phone) || phone.Length < 7) return phone ?? "";
            return phone.Substring(0, 3) + new string('*', phone.Length - 7) + phone.Substring(phone.Length - 4);
        }

        /// <summary>
        /// Builds a list row whose Tag carries the card back to the caller. The card number is
        /// omitted when it equals the phone, so the same number isn't shown twice.
        /// </summary>
        public static RowItem Row(MemberCard m)
        {
            RowItem r = new RowItem { Title = string.IsNullOrEmpty(m.Name) ? Lang.T("win_member") : m.Name };
            List<string> sub = new List<string>();
            if (m.Phone.Length > 0) sub.Add(Members.MaskPhone(m.Phone));
            if (m.CardNo.Length > 0 && m.CardNo != m.Phone) sub.Add(Lang.L("卡号 ", "卡號 ", "Card ") + m.CardNo);
            r.Sub = string.Join("  ·  ", sub.ToArray());
            // Balance is parsed and re-formatted through Money rather than shown as the raw server
            // string.
            r.Right = Money.Show(Money.Parse(m.Balance));
            r.RightSub = Lang.T("win_balance");
            r.Tag = m;
            return r;
        }

        /// <summary>
        /// Each field takes the first of two possible JSON names that PosClient.Str resolves, so
        /// differing server field names map to one MemberCard.
        /// </summary>
        private static MemberCard From(JToken data)
        {
            MemberCard m = new MemberCard();
            m.Name = PosClient.Str(data, "name", "nickname");
            m.Phone = PosClient.Str(data, "phone", "mobile");
            m.CardNo = PosClient.Str(data, "card_no", "cardnumber");
            m.Balance = PosClient.Str(data, "balance", "amount");
            // An empty balance becomes "0.00", so Row always hands Money.Parse a number.
            if (m.Balance.Length == 0) m.Balance = "0.00";
            // 手机号优先，没有就用卡号。
            m.Number = m.Phone.Length > 0 ? m.Phone : m.CardNo;
            return m;
        }
    }

}
