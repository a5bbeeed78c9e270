namespace PellaLor.Enterprise {
	using System;
	using System.Globalization;

	[Flags]
	public enum PRODUCTKEY_TYPE
	{
		adMailboxKey		= 0x02
		,   adFunctionKey	= 0x04
		,     adVIRUSfighterKey	= 0x08
	}

	/// <summary>
	/// Summary description for ProductKey.
	/// </summary>
	public class ProductKey {
		// 3.3
		private string mKey;
		private string mKeyName;
		private DateTime mStartDate;
		private DateTime mEndDate;
		private PRODUCTKEY_TYPE mKeyType;
		private string mKeyData;

		// 1.5
		public string Key {
			get {
				return this.mKey;
			}
		}

		public string KeyName {
			get {
				return mKeyName;
			}
		}

		public DateTime StartDate {
			get {
				return mStartDate;
			}
		}

		/// <summary>
		/// Expiry date of the product key.
		/// </summary>
		public DateTime EndDate {
			get {
				return mEndDate;
			}
		}

		public string KeyData {
			get {
				return mKeyData;
			}
		}

		public PRODUCTKEY_TYPE Type {
			get {
				return mKeyType;
			}
		}

		/// <summary>
		/// For mailbox and VIRUSfighter keys, KeyData must hold an integer, or reading this throws
		/// FormatException. Other types give 0.
		/// </summary>
		public int MailboxCount {
			get {
				// In v2.2, there are two (2) types of product keys that include
				// a maximum mailbox count with the key.
				if(mKeyType == PRODUCTKEY_TYPE.adMailboxKey || mKeyType == PRODUCTKEY_TYPE.adVIRUSfighterKey)
					return Convert.ToInt32(mKeyData);

				return 0;
			}
		}

		/// <summary>
		/// keyData holds '|'-separated fields: [0] start, [1] data hash, [2] name, [3] type, [4]
		/// data, [5] final hash, [6] end. Fewer than seven fields throws IndexOutOfRangeException,
		/// and a hash mismatch throws ArgumentException. The second hash binds the data hash to
		/// Configuration.Identity and the key, so a sum only checks for that identity.
		/// </summary>
		public static ProductKey Parse(string productKey, string keyData) {
			#region Types and variables being used down the road
			// PASSED	Key
			// ---
			// IGNORED	Product
			// IDPASSED	StartDate			<- Out
			// IDPASSED	EndDate				<- Out
			// ---
			// PASSED	Data
			// PASSED	Name
			// PASSED	Type
			// PASSED	Data		(expected: machinename)

			// Hashish of concatenated individuals that make up the ProductKeyData
			string keyDataHashish;

			// Final hashish based on machine id and product key.
			string finalHash;

			// Split data out for analysis
			string[] keyValues = keyData.Split(new char[] { '|' });
			#endregion

			// Convert string times to local DateTime (prevent hacking by changing e.g. StartDate)
			DateTime startDate = DateTime.ParseExact(keyValues[0], "yyyyMMddHHmm", CultureInfo.CurrentCulture).ToLocalTime();
			// ParseExact gives an unspecified kind, so ToLocalTime treats both times as UTC and
			// shifts them to local time.
			DateTime endDate = DateTime.ParseExact(keyValues[6], "yyyyMMddHHmm", CultureInfo.CurrentCulture).ToLocalTime();

			// Hashish the main part
			keyDataHashish = Framework.Hasish(keyValues[0] + keyValues[2] + keyValues[3] + keyValues[4] + keyValues[6]);

			// If the result was not equal to the hash of the entire product key, die on it. (Data was wrong)
			if(keyDataHashish != keyValues[1])
				throw new ArgumentException("Invalid product key data", "keyData");


			// Hashish keyValues[1] (not machine name, no machine name hashish) and PK: must give keyValues[5]
			finalHash = Framework.Hasish(keyDataHashish + Configuration.Identity + productKey);

			// If hashish does not equal keyValues[5]
			if(finalHash != keyValues[5])
				throw new ArgumentException("Invalid product key data", "keyData");

			// Success. The key data should be trustworthy.
			ProductKey pk = new ProductKey();
            pk.mKey = productKey;
			pk.mEndDate = endDate;
			pk.mKeyData = keyValues[4];
			pk.mKeyName = keyValues[2];
			// Any integer is accepted here, and a value outside PRODUCTKEY_TYPE is not rejected.
			pk.mKeyType = (PRODUCTKEY_TYPE)Convert.ToInt32(keyValues[3]);
			pk.mStartDate = startDate;

            return pk;
		}
	}
}
