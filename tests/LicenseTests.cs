/*
 * Licences are signed with a key pair made fresh for each run and written to XML and read back, as
 * a licence file would be. They are then checked by a License that holds only the public key. The
 * tests cover type and expiry, refusal of another product, version or edited field, the exception
 * when there is no data, and loading the key from a file.
 */
using System;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using SolvoVel.LicenseLib;
using Xunit;

namespace SolvoVel.Tests {
  public class LicenseTests {
    /// <summary>
    /// One 1024-bit key pair per run; ToXmlString(true) includes the private parameters, so this
    /// string can sign.
    /// </summary>
    static readonly string sPrivateKey = new RSACryptoServiceProvider(1024).ToXmlString(true);

    // a licence as a licence file holds it: signed, then written and read back as XML
    static DataSet LicenseFile(string sProduct, string sVersion, bool bTrial) {
      License license = new License(false, sPrivateKey);
      license.Initialize("Ann", "ann@example.org", sProduct, sVersion, bTrial);
      DataSet dsSigned = license.GenerateLicense();
      StringWriter sw = new StringWriter();
      dsSigned.WriteXml(sw);
      DataSet ds = new DataSet();
      // Reading XML back without a schema makes every column a string, which is why fields are
      // cast to string below, and the signature must still verify after this round trip.
      ds.ReadXml(new StringReader(sw.ToString()));
      return ds;
    }

    static License Checker() {
      // The checker gets only the public half, so IsValid can verify but never sign.
      return new License(false, new License(false, sPrivateKey).GetPublicKey());
    }

    [Theory]
    [InlineData(true, "Trial")]
    [InlineData(false, "Permanent")]
    public void SignedLicenseChecksWithPublicKeyAlone(bool bTrial, string sType) {
      DataSet ds = LicenseFile("Tool", "2.0", bTrial);
      DataRow dr = ds.Tables["License"].Rows[0];
      Assert.Equal(sType, dr["Type"]);
      DateTime dtEffective = DateTime.Parse((string)dr["Effective"]);
      // A trial expires 14 days after its effective date and a permanent licence 100 years after
      // it.
      Assert.Equal(bTrial ? dtEffective.AddDays(14) : dtEffective.AddYears(100), DateTime.Parse((string)dr["Expire"]));
      Assert.True(Checker().IsValid(ds, "Tool", "2.0"));
    }

    [Fact]
    public void RefusesOtherProductOtherVersionAndChangedField() {
      DataSet ds = LicenseFile("Tool", "2.0", false);
      License checker = Checker();
      Assert.False(checker.IsValid(ds, "Other", "2.0"));
      Assert.False(checker.IsValid(ds, "Tool", "2.1"));
      // Editing any signed field after signing must make verification fail.
      ds.Tables["License"].Rows[0]["Name"] = "Mallory";
      Assert.False(checker.IsValid(ds, "Tool", "2.0"));
    }

    [Fact]
    public void IsValidWithoutDataThrows() {
      Assert.Throws<Exception>(() => Checker().IsValid());
    }

    [Fact]
    public void KeyLoadsFromFileAndGivesPublicPartOnly() {
      string sFile = Path.GetTempFileName();
      File.WriteAllText(sFile, sPrivateKey);
      try {
        License license = new License(true, sFile);
        // In .NET RSA key XML, D is the private exponent, so its absence shows only the public
        // part is handed out.
        Assert.DoesNotContain("<D>", license.GetPublicKey());
        Assert.Equal(Checker().GetPublicKey(), license.GetPublicKey());
      } finally {
        File.Delete(sFile);
      }
    }
  }
}
