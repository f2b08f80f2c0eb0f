/*
 * Verifies an installer package in two stages and throws an InvalidDataException with a German
 * message at the first failed check. Obdabex is the only public member. It first calls Signature,
 * which runs WinVerifyTrust and then inspects the primary signer's certificate and chain while the
 * provider state is still open. Only after that does it call Property twice, which reads values
 * from the package's Windows Installer Property table. Nothing is returned on success; the caller
 * proceeds only if no exception escapes.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace Obdabex.Gate.Setup
{
    // Prüft, dass das Installationspaket von der OBDABEX GmbH signiert ist und unverändert ankommt.
    // Trust-API-Prototypen: https://learn.microsoft.com/en-us/windows/win32/api/wintrust/
    //   nf-wintrust-winverifytrust, /nf-wintrust-wthelperprovdatafromstatedata,
    //   /nf-wintrust-wthelpergetprovsignerfromchain, /nf-wintrust-wthelpergetprovcertfromchain
    // Die Authenticode-Struktur der API: https://learn.microsoft.com/en-us/windows/win32/api/
    //   wintrust/ns-wintrust-cprovider_signer
    internal static class Verify
    {
        // Vertrauter Aussteller der Trusted Signing Public Identity ist die fortlaufende
        // "Microsoft ID Verified CS <XXX> CA <n>"-Zwischeninstanz von Microsoft Corporation in den USA.
        private static readonly Regex TrustedSigningIssuer = new Regex(
            @"^CN=Microsoft ID Verified CS [A-Z]{3} CA [0-9]+, O=Microsoft Corporation, C=US$",
            RegexOptions.CultureInvariant);

        // Wo die Identitätsprüfung wirklich im System vertraut ist (Wurzelzertifikat):
        // https://learn.microsoft.com/en-us/azure/trusted-signing/how-to-signing-integrations
        private const string TrustedSigningRoot =
            "CN=Microsoft Identity Verification Root Certificate Authority 2020, O=Microsoft Corporation, C=US";

        /// <summary>
        /// Accepts the organization only as a whole component of the subject: it must follow the
        /// start or ", " and end at a comma or the string's end, so a longer organization name that
        /// merely contains this text fails.
        /// </summary>
        private static readonly Regex ObdabexPublisher = new Regex(
            @"(^|, )O=OBDABEX GmbH(,|$)", RegexOptions.CultureInvariant);

        /// <summary>
        /// The country uses the same anchoring and is matched separately, so the order of the
        /// subject's components does not matter.
        /// </summary>
        private static readonly Regex ObdabexCountry = new Regex(@"(^|, )C=DE(,|$)", RegexOptions.CultureInvariant);

        /// <summary>
        /// The stored property is parsed with Guid.TryParse and compared by value, so letter case
        /// and braces in the package's text do not matter.
        /// </summary>
        private static readonly Guid UpgradeCode =
            new Guid("3C9B1E27-6A54-4F0B-9D8E-2B7A61C4F513");

        /// <summary>
        /// WinTrust action identifier for the generic Authenticode verification policy.
        /// </summary>
        private static readonly Guid GenericVerifyV2 =
            new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// No UI, revocation checks over the whole chain except the root, a file as subject, and a
        /// verify call followed later by a close call.
        /// </summary>
        private const uint WtdUiNone = 2;
        private const uint WtdRevokeWholeChain = 1;
        private const uint WtdChoiceFile = 1;
        private const uint WtdStateActionVerify = 1;
        private const uint WtdStateActionClose = 2;
        private const uint WtdRevocationCheckChainExcludeRoot = 0x00000080;
        /// <summary>
        /// The value MsiViewFetch returns when the query yields no row.
        /// </summary>
        private const uint ErrorNoMoreItems = 259;

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WintrustData data);

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern IntPtr WTHelperProvDataFromStateData(IntPtr stateData);

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern IntPtr WTHelperGetProvSignerFromChain(
            IntPtr providerData, uint signerIndex,
            [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counterSignerIndex);

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer, uint certIndex);

        [DllImport("msi.dll", EntryPoint = "MsiOpenDatabaseW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint MsiOpenDatabase(string databasePath, IntPtr persist, out IntPtr database);

        [DllImport("msi.dll", EntryPoint = "MsiDatabaseOpenViewW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint MsiDatabaseOpenView(IntPtr database, string query, out IntPtr view);

        [DllImport("msi.dll", ExactSpelling = true)]
        private static extern uint MsiViewExecute(IntPtr view, IntPtr record);

        [DllImport("msi.dll", ExactSpelling = true)]
        private static extern uint MsiViewFetch(IntPtr view, out IntPtr record);

        [DllImport("msi.dll", ExactSpelling = true)]
        private static extern uint MsiViewClose(IntPtr view);

        [DllImport("msi.dll", EntryPoint = "MsiRecordGetStringW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint MsiRecordGetString(
            IntPtr record, uint field, [Out] char[] value, ref uint length);

        [DllImport("msi.dll", ExactSpelling = true)]
        private static extern uint MsiCreateRecord(uint paramCount);

        [DllImport("msi.dll", EntryPoint = "MsiRecordSetStringW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint MsiRecordSetString(IntPtr record, uint field, string value);

        [DllImport("msi.dll", ExactSpelling = true)]
        private static extern uint MsiCloseHandle(IntPtr handle);

        public static void Obdabex(string path, string version)
        {
            // Runs first so the file is opened as a database only after its signature holds.
            Signature(path);

            var packageVersion = Property(path, "ProductVersion");

            // A missing or unparsable UpgradeCode fails the same way as a different one.
            if (!Guid.TryParse(Property(path, "UpgradeCode"), out var code) || code != UpgradeCode) {
                throw new InvalidDataException("Die geladene Datei gehört nicht zu OBDABEX Gate für JTL-Wawi.");
            }

            if (!Version.TryParse(packageVersion, out var parsedPackageVersion)
                || !Version.TryParse(version, out var offeredVersion)
                || parsedPackageVersion.Major != offeredVersion.Major
                || parsedPackageVersion.Minor != offeredVersion.Minor
                || Math.Max(parsedPackageVersion.Build, 0) != Math.Max(offeredVersion.Build, 0)) {
                throw new InvalidDataException($"Die geladene Datei enthält Version {packageVersion}, angeboten ist {version}.");
            }
        }

        /// <summary>
        /// Uses WinVerifyTrust in verify mode, which keeps provider state in data.StateData. From
        /// that state it takes signer 0, requires at least one countersigner, then checks the
        /// subject, issuer and chain root of certificate 0. The finally block always issues the
        /// close action and frees the unmanaged file info.
        /// </summary>
        private static void Signature(string path)
        {
            var file = new WintrustFileInfo {
                CbStruct = (uint)Marshal.SizeOf(typeof(WintrustFileInfo)),
                FilePath = path
            };
            // WINTRUST_DATA holds only a pointer to the file info, so it is copied to unmanaged
            // memory that must stay alive until the close call.
            var filePointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WintrustFileInfo)));
            Marshal.StructureToPtr(file, filePointer, false);
            var data = new WintrustData {
                CbStruct = (uint)Marshal.SizeOf(typeof(WintrustData)),
                UiChoice = WtdUiNone,
                RevocationChecks = WtdRevokeWholeChain,
                UnionChoice = WtdChoiceFile,
                File = filePointer,
                StateAction = WtdStateActionVerify,
                ProvFlags = WtdRevocationCheckChainExcludeRoot
            };
            var action = GenericVerifyV2;

            try {
                // A window handle of -1 tells WinTrust that no interactive user is present. Any
                // result other than 0 means the file is not trusted or could not be checked, and
                // the HRESULT is shown in hex.
                var result = WinVerifyTrust(new IntPtr(-1), ref action, ref data);

                if (result != 0) {
                    throw new InvalidDataException(
                        string.Format("Die digitale Signatur der geladenen Datei ist ungültig oder nicht prüfbar (WinVerifyTrust 0x{0:X8}).", result));
                }

                // The provider, signer and chain pointers are valid only until the close action in
                // the finally block, so every read happens inside the try.
                var providerData = WTHelperProvDataFromStateData(data.StateData);
                // Index 0 with counterSigner false selects the primary signer rather than a
                // timestamp signature.
                var signer = providerData == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvSignerFromChain(providerData, 0, false, 0);

                if (signer == IntPtr.Zero) {
                    throw new InvalidDataException("Die geladene Datei enthält keinen Unterzeichner.");
                }

                var providerSigner = (CryptProviderSgnr)Marshal.PtrToStructure(signer, typeof(CryptProviderSgnr));
                // Countersigners carry the timestamp; only their presence is checked here.
                if (providerSigner.CounterSigners == 0) {
                    throw new InvalidDataException("Die Signatur der geladenen Datei hat keinen Zeitstempel.");
                }

                // Certificate 0 in the signer's chain is the signing certificate itself.
                var certificatePointer = WTHelperGetProvCertFromChain(signer, 0);
                if (certificatePointer == IntPtr.Zero) {
                    throw new InvalidDataException("Das Zertifikat des Unterzeichners fehlt.");
                }

                var providerCertificate = (CryptProviderCert)Marshal.PtrToStructure(certificatePointer, typeof(CryptProviderCert));
                // Gives the subject and issuer as distinguished-name strings, which the regexes
                // test.
                using (var certificate = new X509Certificate2(providerCertificate.Cert)) {
                    if (!ObdabexPublisher.IsMatch(certificate.Subject) || !ObdabexCountry.IsMatch(certificate.Subject)) {
                        throw new InvalidDataException("Die geladene Datei ist nicht von der OBDABEX GmbH signiert (Herausgeber: " + certificate.Subject + ").");
                    }

                    if (!TrustedSigningIssuer.IsMatch(certificate.Issuer)) {
                        throw new InvalidDataException("Das Zertifikat stammt nicht aus der Microsoft-Identitätsprüfung für Herausgeber (Aussteller: " + certificate.Issuer + ").");
                    }

                    if (providerSigner.ChainContext == IntPtr.Zero) {
                        throw new InvalidDataException("Die Zertifikatskette der Signatur fehlt.");
                    }

                    using (var chain = new X509Chain(providerSigner.ChainContext)) {
                        // The last chain element is the root. Its subject must equal the constant
                        // exactly, and an empty chain is rejected.
                        if (chain.ChainElements.Count == 0
                            || chain.ChainElements[chain.ChainElements.Count - 1].Certificate.Subject != TrustedSigningRoot) {
                            throw new InvalidDataException("Die Zertifikatskette der Signatur führt nicht zur Microsoft-Identitätsprüfung.");
                        }
                    }
                }
            } finally {
                // Runs even after a throw; the close action releases the state that verify mode
                // kept, and its result is ignored.
                data.StateAction = WtdStateActionClose;
                WinVerifyTrust(new IntPtr(-1), ref action, ref data);
                // DestroyStructure frees the string buffer that StructureToPtr allocated for
                // FilePath; it must come before the block itself is freed.
                Marshal.DestroyStructure(filePointer, typeof(WintrustFileInfo));
                Marshal.FreeHGlobal(filePointer);
            }
        }

        /// <summary>
        /// Returns the Value column of the Property row named name. A missing row gets its own
        /// message, and any other installer error goes through Check. Handles are released in the
        /// reverse order of opening.
        /// </summary>
        private static string Property(string path, string name)
        {
            IntPtr database;
            Check(MsiOpenDatabase(path, IntPtr.Zero, out database), "Die geladene Datei lässt sich nicht als Windows-Installer öffnen");
            try {
                IntPtr view;
                // The name is bound through the ? placeholder, so it never becomes part of the
                // query text.
                Check(MsiDatabaseOpenView(database, "SELECT `Value` FROM `Property` WHERE `Property` = ?", out view), "Eigenschaft " + name + " nicht lesbar");
                try {
                    var parameters = new IntPtr(MsiCreateRecord(1));
                    try {
                        Check(MsiRecordSetString(parameters, 1, name), "Eigenschaft " + name + " nicht lesbar");
                        Check(MsiViewExecute(view, parameters), "Eigenschaft " + name + " nicht lesbar");
                    } finally {
                        // The parameter record is needed only for MsiViewExecute and is closed
                        // right after it.
                        MsiCloseHandle(parameters);
                    }
                    IntPtr record;
                    var fetched = MsiViewFetch(view, out record);
                    if (fetched == ErrorNoMoreItems) {
                        throw new InvalidDataException("In der geladenen Datei fehlt die Eigenschaft " + name + ".");
                    }
                    Check(fetched, "Eigenschaft " + name + " nicht lesbar");
                    try {
                        // Values up to 255 characters fit. A longer one makes MsiRecordGetString
                        // return a nonzero code, which Check turns into an exception.
                        var value = new char[256];
                        // On input this is the buffer size. On success it becomes the character
                        // count without the terminating null, which bounds the returned string.
                        var length = (uint)value.Length;
                        Check(MsiRecordGetString(record, 1, value, ref length), "Eigenschaft " + name + " nicht lesbar");
                        return new string(value, 0, (int)length);
                    } finally {
                        MsiCloseHandle(record);
                    }
                } finally {
                    // The view is closed before its handle is released, and the database handle is
                    // released last in the outer finally.
                    MsiViewClose(view);
                    MsiCloseHandle(view);
                }
            } finally {
                MsiCloseHandle(database);
            }
        }

        /// <summary>
        /// Zero is the installer's success code; any other code is appended to the message.
        /// </summary>
        private static void Check(uint result, string what)
        {
            if (result != 0) {
                throw new InvalidDataException(string.Format("{0} (Windows-Installer-Fehler {1}).", what, result));
            }
        }

        /// <summary>
        /// Mirrors WINTRUST_FILE_INFO; the field order and the Unicode path must match the native
        /// layout, because CbStruct is taken from this layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WintrustFileInfo
        {
            public uint CbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
            public IntPtr FileHandle;
            public IntPtr KnownSubject;
        }

        /// <summary>
        /// Mirrors WINTRUST_DATA in native field order. File fills the union slot chosen by
        /// UnionChoice, and StateData is written back by the verify call.
        /// </summary>
        private struct WintrustData
        {
            public uint CbStruct;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr File;
            public uint StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public uint ProvFlags;
            public uint UiContext;
            public IntPtr SignatureSettings;
        }

        /// <summary>
        /// Holds only the leading fields of CRYPT_PROVIDER_SGNR, up to the chain context, which are
        /// all that PtrToStructure needs to read here.
        /// </summary>
        private struct CryptProviderSgnr
        {
            public uint CbStruct;
            public System.Runtime.InteropServices.ComTypes.FILETIME VerifyAsOf;
            public uint CertChainCount;
            public IntPtr CertChain;
            public uint SignerType;
            public IntPtr Signer;
            public uint Error;
            public uint CounterSigners;
            public IntPtr CounterSignerArray;
            public IntPtr ChainContext;
        }

        /// <summary>
        /// The leading fields of CRYPT_PROVIDER_CERT. Cert is the certificate context handle that
        /// X509Certificate2 accepts.
        /// </summary>
        private struct CryptProviderCert
        {
            public uint CbStruct;
            public IntPtr Cert;
        }
    }
}
