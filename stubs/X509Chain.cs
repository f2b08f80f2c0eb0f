/*
 * Stand-in for .NET's X509Chain off Windows, where X509Chain(IntPtr) is not supported. It reads the
 * chain that stubs/wintrust.c puts at CRYPT_PROVIDER_SGNR.pChainContext: a count and that many
 * OpenSSL certificate handles, leaf first and root last. Only what src/Verify.cs calls is here.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace System.Security.Cryptography.X509Certificates
{
    internal sealed class X509Chain : IDisposable
    {
        public X509Chain(IntPtr chainContext)
        {
            var count = Marshal.ReadIntPtr(chainContext).ToInt32();
            for (var index = 1; index <= count; index++) {
                ChainElements.Add(new Element(new X509Certificate2(Marshal.ReadIntPtr(chainContext, index * IntPtr.Size))));
            }
        }

        public List<Element> ChainElements { get; } = new List<Element>();

        public void Dispose()
        {
            foreach (var element in ChainElements) {
                element.Certificate.Dispose();
            }
        }

        internal sealed class Element
        {
            public Element(X509Certificate2 certificate)
            {
                Certificate = certificate;
            }

            public X509Certificate2 Certificate { get; }
        }
    }
}
