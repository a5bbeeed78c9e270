/*
 * Wraps an RSA provider whose key comes from IDataManager.Current, exposes its key parameters and
 * asymmetric string encryption, and decrypts stored account credentials.
 */
using System;
using PellaLor.Enterprise;
using System.Security.Cryptography;
using PellaLor.Enterprise.Tools;

namespace PellaLor.Enterprise
{
	public class Security : ISecurity
	{
		private RSACryptoServiceProvider _rsa = null;
		
		public Security()
		{
		
		}
		
		private RSACryptoServiceProvider CryptoProvider
		{
			get
			{
				// The provider is built on first use, and the imported parameters replace the key
				// that goes with the 1024 size given to the constructor.
				if (_rsa == null)
				{
					_rsa = new RSACryptoServiceProvider(1024);
					_rsa.ImportParameters(IDataManager.Current.GetRSAParameters());
				}

				return _rsa;
			}
		}
		
		public System.Security.Cryptography.RSAParameters PublicKey
		{
			get
			{
				return CryptoProvider.ExportParameters(false);
			}
		}
		
		public System.Security.Cryptography.RSAParameters PrivateKey
		{
			get
			{
				return CryptoProvider.ExportParameters(true);
			}
		}
	
		public string SymmetricEncryptString(string data,string pwd)
		{
			return null;
		}
		
		public string AsymmetricEncryptString(string data)
		{
			return PellaLor.Enterprise.Tools.Security.Cryptography.AsymmetricEncryptString(data,CryptoProvider);
		}
		
		
		public string SymmetricDecryptString(string data,string pwd)
		{
			return null;
		}
		
		public string AsymmetricDecryptString(string data)
		{
			return PellaLor.Enterprise.Tools.Security.Cryptography.AsymmetricDecryptString(data,CryptoProvider);
		}
		
		public void GetUserAccountCredentials(out string username,out string password,out string domain)
		{
			try
			{
				System.Data.DataSet cred = IDataManager.Current.GetUserAccountCredentials();
				// Only the first row of the first table is read; columns 0, 1 and 2 hold username,
				// password and domain, each RSA-decrypted.
				System.Data.DataRow r = cred.Tables[0].Rows[0];
				username = AsymmetricDecryptString(r[0].ToString());
				password = AsymmetricDecryptString(r[1].ToString());
				domain = AsymmetricDecryptString(r[2].ToString());
			}
			catch (Exception)
			{
				// Any failure, such as a missing row or a decryption error, leaves all three
				// outputs empty instead of throwing.
				username = "";
				password = "";
				domain = "";
			}
		}
	}
}
