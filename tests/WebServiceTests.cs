/*
 * The web service is started once through its start script on port 18480 and called with
 * hand-built SOAP 1.1 requests, and the answers are read out of the response XML by tag name. The
 * tests cover Echo, GetPasscode with Authenticate, DES-encrypted timestamps for VerifyPassword,
 * and the licence gate that makes every TCP method answer E_nolicense. All tests in the class
 * share one host, which is terminated when they finish.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace SolvoVel.Tests {
  /// <summary>
  /// the web service started the way the README starts it (start.sh: fastcgi-mono-server4 behind nginx), on its own port
  /// </summary>
  public class HostFixture : IDisposable {
    /// <summary>
    /// Four levels up from the test binary directory, where start.sh and HCServer.xml live.
    /// </summary>
    public static readonly string sWebServiceDir = Path.GetFullPath(Path.Combine(
      AppDomain.CurrentDomain.BaseDirectory, "../../../../001_SolvoVelHttpConnectWebService"));
    public const string sUrl = "http://127.0.0.1:18480/HttpConnectWS/HttpConnectWS.asmx";
    readonly Process host;

    public HostFixture() {
      ProcessStartInfo psi = new ProcessStartInfo("bash", Path.Combine(sWebServiceDir, "start.sh"));
      psi.UseShellExecute = false;
      psi.EnvironmentVariables["PORT"] = "18480";
      host = Process.Start(psi);
      WebRequest.DefaultWebProxy = null;  // loopback calls go straight to the host
      // Up to 120 tries 500 ms apart, about a minute, until the asmx page answers; any error other
      // than WebException ends the wait at once.
      for (int i = 0; i < 120; ++i) {
        try {
          new WebClient().DownloadString(sUrl);
          return;
        } catch (WebException) {
          Thread.Sleep(500);
        }
      }
      // The started process is stopped before the failure is thrown.
      Dispose();
      throw new Exception("web service did not start at " + sUrl);
    }

    public void Dispose() {
      // kill sends SIGTERM to the bash process, which then gets up to 20 seconds to exit.
      Process.Start("kill", "-TERM " + host.Id).WaitForExit();
      host.WaitForExit(20000);
    }
  }

  public class WebServiceTests : IClassFixture<HostFixture> {
    // a SOAP 1.1 call; gives the text of the first sTag element of the answer
    static string Call(string sMethod, string sArgs, string sTag = null) {
      WebClient wc = new WebClient();
      wc.Headers["Content-Type"] = "text/xml; charset=utf-8";
      wc.Headers["SOAPAction"] = "\"http://tempuri.org/" + sMethod + "\"";
      string sAnswer = wc.UploadString(HostFixture.sUrl,
        "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
        + "<" + sMethod + " xmlns=\"http://tempuri.org/\">" + sArgs + "</" + sMethod + "></soap:Body></soap:Envelope>");
      // The result is read from the method name plus Result unless another element such as sDebug
      // is named; the lazy match takes the first such element, and a missing tag yields an empty
      // string.
      sTag = sTag ?? sMethod + "Result";
      return Regex.Match(sAnswer, "<" + sTag + ">(.*?)</" + sTag + ">").Groups[1].Value;
    }

    [Fact]
    public void EchoReturnsItsInput() {
      Assert.Equal("hello, world", Call("Echo", "<sIn>hello, world</sIn>"));
    }

    [Fact]
    public void GetPasscodeIsRemoteHostAndStableNumber() {
      string sPasscode = Call("GetPasscode", "");
      Assert.Matches(@"^[^/]+/\d+$", sPasscode);
      // The same caller must get the same passcode on a second call.
      Assert.Equal(sPasscode, Call("GetPasscode", ""));
    }

    [Fact]
    public void AuthenticateChecksPasscodeAndAnswersNoneForBadSignature() {
      string sSignature = "<sSignature>" + Convert.ToBase64String(new byte[128]) + "</sSignature>";
      // A passcode not handed out to this caller is refused with E_mismatch.
      Assert.Equal("E_mismatch", Call("Authenticate", "<sPasscode>elsewhere/1</sPasscode>" + sSignature));
      string sPasscode = Call("GetPasscode", "");
      Assert.Equal("E_none", Call("Authenticate", "<sPasscode>" + sPasscode + "</sPasscode>" + sSignature));
    }

    [Fact]
    public void VerifyPasswordAcceptsCurrentTimestampEncryptedWithKeyFromHCServerXml() {
      DataSet ds = new DataSet();
      ds.ReadXml(Path.Combine(HostFixture.sWebServiceDir, "HCServer.xml"), XmlReadMode.ReadSchema);
      // The DES key is cPwd padded with the digit 3 and cut to 8 bytes, so cPwd abc gives
      // abc33333; the same bytes serve as the IV.
      byte[] bKey = Encoding.UTF8.GetBytes((ds.Tables[0].Rows[0]["cPwd"] + "33333333").Substring(0, 8));
      byte[] bPlain = Encoding.ASCII.GetBytes(DateTime.Now.ToString("s"));
      byte[] bMsg = new DESCryptoServiceProvider().CreateEncryptor(bKey, bKey).TransformFinalBlock(bPlain, 0, bPlain.Length);

      Assert.Equal("true", Call("VerifyPassword", "<bMsg>" + Convert.ToBase64String(bMsg) + "</bMsg>"));
      // The same timestamp sent unencrypted is refused.
      Assert.Equal("false", Call("VerifyPassword", "<bMsg>" + Convert.ToBase64String(bPlain) + "</bMsg>"));

      byte[] bOld = Encoding.ASCII.GetBytes(DateTime.Now.AddHours(-1).ToString("s"));
      bMsg = new DESCryptoServiceProvider().CreateEncryptor(bKey, bKey).TransformFinalBlock(bOld, 0, bOld.Length);
      // A timestamp an hour old is refused, so the service limits how old a timestamp may be.
      Assert.Equal("false", Call("VerifyPassword", "<bMsg>" + Convert.ToBase64String(bMsg) + "</bMsg>"));
    }

    [Fact]
    public void TcpMethodsAnswerNoLicense() {
      string sTarget = "<sServer>127.0.0.1</sServer><nPort>1</nPort>";
      // Connect, Receive and Close report through sDebug and Sent through its result; Sent takes
      // server, port and a base64 message wrapped in dIn.
      Assert.Equal("E_nolicense", Call("Connect", sTarget, "sDebug"));
      Assert.Equal("E_nolicense", Call("Sent", "<dIn>" + sTarget + "<bMessage>aGk=</bMessage></dIn>"));
      Assert.Equal("E_nolicense", Call("Receive", sTarget, "sDebug"));
      Assert.Equal("E_nolicense", Call("Close", sTarget, "sDebug"));
    }
  }
}
