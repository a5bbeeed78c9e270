namespace PellaLor.Enterprise {
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Provides a standard set of functions
    /// Provides the option of creating an MD5 hash
    /// representation of a key.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public sealed class Framework
    {
        private static UTF8Encoding _encoder = new UTF8Encoding();
        private static MD5CryptoServiceProvider _md5Provider = new MD5CryptoServiceProvider();

        /// <summary>
        /// Creates a 16 byte MD5 Hashkey based on the input, Base64 encoded
        /// </summary>
        /// <param name="key">the key to hash</param>
        /// <returns>the Base64 encoded hash</returns>
        public static string Hasish(string key) {
            // Example: "abc" becomes 3 UTF-8 bytes, hashed to 16 MD5 bytes, encoded as 24 Base64
            // characters ending in "==". A null key throws.
            return Convert.ToBase64String(_md5Provider.ComputeHash(_encoder.GetBytes(key)));
        }

        /// <summary>
        /// The folder the PellaLor assemblies lie in, where the engine also finds its filters
        /// </summary>
        public static string AssemblyPath {
            get { return Path.GetDirectoryName(typeof(Framework).Assembly.Location); }
        }

    }
}
