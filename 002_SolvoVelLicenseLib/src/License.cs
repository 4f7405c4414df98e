namespace SolvoVel.LicenseLib
{
	using System;
	using System.Security;
	using System.Security.Cryptography;
	using System.Text;
	using System.IO;
	using System.Data;

	/// <summary>
	/// Summary description for License.
	/// </summary>
	public class License
	{
		private DataSet m_ds;

		private RSACryptoServiceProvider m_rsa;

		private License()
		{
		}

		/// <summary>
		/// Load a license from a file or a string
		/// </summary>
		/// <param name="bFile">True=Take the second parameter as a file name. False=Take it as a string.</param>
		/// <param name="s">File name or string for a public key</param>
		public License(bool bFile, string s)
		{
			string sXMLKey;
			if(bFile)
			{
				StreamReader sr = new StreamReader(s);
				sXMLKey = sr.ReadToEnd();
				sr.Close();
			}
			else
			{
				sXMLKey = s;
			}

			CspParameters p=new CspParameters();
			p.Flags=CspProviderFlags.UseMachineKeyStore;
			m_rsa = new RSACryptoServiceProvider(1024, p);
			// Signing needs the private parameters in this XML; verification needs only the public
			// ones.
			m_rsa.FromXmlString(sXMLKey.Trim());

			DataTable dt = new DataTable("License");
			dt.Columns.Add("Random", Type.GetType("System.Int32"));
			dt.Columns.Add("Name", Type.GetType("System.String"));
			dt.Columns.Add("Email", Type.GetType("System.String"));
			dt.Columns.Add("Product", Type.GetType("System.String"));
			dt.Columns.Add("Version", Type.GetType("System.String"));
			dt.Columns.Add("Type", Type.GetType("System.String"));
			dt.Columns.Add("Effective", Type.GetType("System.DateTime"));
			dt.Columns.Add("Expire", Type.GetType("System.DateTime"));
			dt.Columns.Add("Signature", Type.GetType("System.String"));
			m_ds = new DataSet("License");
			m_ds.Tables.Add(dt);
		}

		/// <summary>
		/// Return the public key.
		/// </summary>
		public string GetPublicKey()
		{
			// false leaves out the private parameters.
			return m_rsa.ToXmlString(false);
		}

		/// <summary>
		/// Create a new license.
		/// </summary>
		public void Initialize(string sName, string sEmail, string sProduct, string sVersion, bool bTrial)
		{
			m_ds.Clear();
			DataRow dr = m_ds.Tables["License"].NewRow();

			Random r = new Random();
			// Random adds a value in [0, Int32.MaxValue), so equal details still give different
			// signatures.
			dr["Random"] = r.Next(Int32.MaxValue);
			dr["Name"] = sName.Trim();
			dr["Email"] = sEmail.Trim();
			dr["Product"] = sProduct.Trim();
			dr["Version"] = sVersion.Trim();
			DateTime dtEffective = System.DateTime.Now;
			DateTime dtExpire;
			
			if(bTrial)
			{
				dr["Type"] = "Trial";
				dtExpire = dtEffective.AddDays(14);
			}
			else
			{
				dr["Type"] = "Permanent";
				dtExpire = dtEffective.AddYears(100);
			}
			dr["Effective"] = dtEffective;
			dr["Expire"] = dtExpire;
			m_ds.Tables["License"].Rows.Add(dr);
		}

		private byte[] GetData()
		{
			// Callers check for a row first, so null does not reach SignData.
			if(m_ds.Tables["License"].Rows.Count<=0) { return null; }
			
			DataRow dr = m_ds.Tables["License"].Rows[0];
			string sRandom = dr["Random"].ToString() + ' ';
			string sName = dr["Name"].ToString() + ' ';
			string sEmail = dr["Email"].ToString() + ' ';
			string sProduct = dr["Product"].ToString() + ' ';
			string sVersion = dr["Version"].ToString() + ' ';
			string sType = dr["Type"].ToString() + ' ';
			// Dates go through ToString, so the signer and the verifier must format dates
			// identically or verification fails.
			string sEffective = dr["Effective"].ToString() + ' ';
			string sExpire = dr["Expire"].ToString();
			UTF8Encoding utf = new UTF8Encoding();
			// The signed payload is the eight fields in this exact order, space-separated, with
			// Signature left out; changing the order, separator or encoding invalidates every
			// license already issued.
			byte[] dataBytes = utf.GetBytes(sRandom + sName + sEmail + sProduct + sVersion + sType + sEffective + sExpire);

			return dataBytes;
		}

		/// <summary>
		/// Return the license information in a DataSet.
		/// </summary>
		public DataSet GenerateLicense()
		{
			if(m_ds.Tables["License"].Rows.Count<=0) { throw new Exception("Data not set yet"); }
			byte[] hashedValue = m_rsa.SignData(GetData(), "SHA1");
			DataRow dr = m_ds.Tables["License"].Rows[0];
			dr["Signature"] = Convert.ToBase64String(hashedValue);
			return m_ds;
		}

		/// <summary>
		/// Test if the licencse is valid basic the data currently stored in the class instance.
		/// </summary>
		public bool IsValid()
		{
			if(m_ds.Tables["License"].Rows.Count<=0) { throw new Exception("Data not set yet"); }

			bool bRet = true;
			try
			{
				DataRow dr = m_ds.Tables["License"].Rows[0];
				string sSignature = dr["Signature"].ToString();
				// Bad Base64 or a mismatched key lands in the catch and yields false.
				bRet &= m_rsa.VerifyData(GetData(), "SHA1", Convert.FromBase64String(sSignature));
				DateTime dtEffective = (DateTime)dr["Effective"];
				DateTime dtExpire = (DateTime)dr["Expire"];
				// Valid only while now lies between Effective and Expire, both ends inclusive.
				bRet &= dtEffective.CompareTo(DateTime.Now)<=0;
				bRet &= dtExpire.CompareTo(DateTime.Now)>=0;
				return bRet;
			}
			catch(Exception)
			{
			}
			return false;
		}

		/// <summary>
		/// Test the license is valid given a DataSet and product information.
		/// </summary>
		/// <param name="dsLicense">A DataSet with at least one row in the "License" table in the XML format as returned by GenerateLicense function call</param>
		public bool IsValid(DataSet dsLicense, string sProduct, string sVersion)
		{
			try
			{
				// Replaces whatever license this instance held, so the table again has exactly one
				// row.
				m_ds.Clear();
				DataRow drNew = m_ds.Tables["License"].NewRow();
				// Only the first row is checked; a missing table or row throws and is caught,
				// giving false.
				DataRow drOld = dsLicense.Tables["License"].Rows[0];
				// Product and version must match exactly, with no trimming, before the signature
				// is checked.
				if(drOld["Product"].ToString()!=sProduct || drOld["Version"].ToString()!=sVersion) { return false; }
				drNew["Random"] = drOld["Random"];
				drNew["Name"] = drOld["Name"];
				drNew["Email"] = drOld["Email"];
				drNew["Product"] = drOld["Product"];
				drNew["Version"] = drOld["Version"];
				drNew["Type"] = drOld["Type"];
				drNew["Effective"] = drOld["Effective"];
				drNew["Expire"] = drOld["Expire"];
				drNew["Signature"] = drOld["Signature"];
				m_ds.Tables["License"].Rows.Add(drNew);
				return this.IsValid();
			}
			catch(Exception)
			{
			}
			return false;
		}
	}
}
