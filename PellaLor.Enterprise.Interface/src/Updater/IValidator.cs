using System;
using System.Xml;

namespace PellaLor.Enterprise.Interface.Updater
{
    /// <summary>
    /// Interface for validating the integrity of downloaded files
    /// </summary>
    public interface IValidator:IDisposable
    {
        /// <summary>
        /// Initializes the inner state of instances
        /// </summary>
        /// <param name="config">Initialization data</param>
        void Init(XmlNode config);

        /// <summary>
        /// Validates file.
        /// </summary>
        /// <param name="filePath">File which should be verified.</param>
        /// <param name="signature">File signature</param>
        /// <returns>True, if file integrity is confirmed. False otherwise</returns>
        bool Validate(string filePath, string signature);

        /// <summary>
        /// Validates the signature.
        /// </summary>
        /// <param name="xml">XML document which should be verified</param>
        /// <param name="signature">XML file signature</param>
        /// <returns>True, if integrity of XML file is confirmed.</returns>
        bool Validate(XmlNode xml, string signature);

        /// <summary>
        /// Signs the file.
        /// </summary>
        /// <param name="filePath">File which should be signed.</param>
        /// <param name="key">Signing key</param>
        /// <returns>File signature</returns>
        string Sign(string filePath, string key);

        /// <summary>
        /// Signs the XML file.
        /// </summary>
        /// <param name="xml">XML document which should be signed</param>
        /// <param name="key">Signing key</param>
        /// <returns>XML files signature</returns>
        string Sign(XmlNode xml, string key);
    }
}
