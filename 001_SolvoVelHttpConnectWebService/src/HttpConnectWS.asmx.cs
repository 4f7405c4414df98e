/*
 * Exposes SOAP web methods that let an authenticated remote host open, write to, read from and
 * close raw TCP connections that the server keeps between calls. A caller gets a passcode from
 * GetPasscode, signs it and sends it to Authenticate, which stores it in the static
 * alAuthenticated list. Connect, Receive, Sent and Close then rebuild that passcode from
 * REMOTE_HOST and the static rand and look it up. Open MyTcpClient objects live in the static
 * sorted alTcp list, keyed by lower-cased server and port, and are shared by every request.
 * Results are ErrorCode names or exception text.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Web;
using System.Web.Services;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using SolvoVel.LicenseLib;

namespace SolvoVel.HttpConnect.WebService {
  /// <summary>
  /// comparer object for TCP client objects (server and port)
  /// </summary>
  internal sealed class MyTcpClientComparer: IComparer {
    /// <summary>
    /// Orders first by sServer with string CompareTo, then by nPort, so two entries match only when
    /// both are equal. Sort and BinarySearch on alTcp must both use this ordering. Any argument
    /// that is not a MyTcpClient throws ArgumentException.
    /// </summary>
    public int Compare( object a, object b) {
      if ( ! (a is MyTcpClient) || ! (b is MyTcpClient) ) {
        throw new ArgumentException("Not of type MyTcpClient");
      }
      if ( ((MyTcpClient)a).sServer != ((MyTcpClient)b).sServer ) {
        return ( ((MyTcpClient)a).sServer.CompareTo( ((MyTcpClient)b).sServer) );
      } else {
        return ( ((MyTcpClient)a).nPort.CompareTo( ((MyTcpClient)b).nPort) );
      }
    }
  }  // class MyTcpClientComparer

  /// <summary>
  /// local TCP client object (server and port)
  /// </summary>
  internal class MyTcpClient: TcpClient {
    public String sServer;
    public int    nPort;

    private NetworkStream networkStream;

    // to disable default constructor
    private MyTcpClient() {
    }

    /// <summary>
    /// class constructor
    /// </summary>
    /// <param name="sNewServer">server name</param>
    /// <param name="nNewPort">port number</param>
    public MyTcpClient( String sNewServer, int nNewPort) {
      // Lower-casing and trimming make the key canonical, so " MyHost" and "myhost" on the same
      // port find the same alTcp entry.
      sServer     = sNewServer.ToLower().Trim();
      nPort       = nNewPort;
      networkStream = null;
    }

    /// <summary>
    /// connect to server
    /// </summary>
    public String Connect() {
      // On any connect failure the socket is closed and the exception text is returned instead of
      // E_none. networkStream stays null, so SendData and ReadData then report E_notconnected.
      try {
        lock (this) {
          base.Connect(sServer, nPort);
          networkStream = base.GetStream();
        }
      } catch( Exception e) {
        Disconnect();
        return ( e.ToString() );
      }
      return( ErrorCode.E_none.ToString() );
    }

    /// <summary>
    /// Closes the stream before the socket and clears the field, so a repeated call skips the
    /// stream close.
    /// </summary>
    public void Disconnect() {
      lock (this) {
        if (networkStream != null) {
          networkStream.Close();
          networkStream = null;
        }
        base.Close();
      }
    }

    public String SendData( byte[] bMessage) {
      try {
        lock(this) {
          if (networkStream == null) {
            return ( ErrorCode.E_notconnected.ToString() );
          }
          // A null or empty message writes nothing and still reports E_none.
          if (bMessage != null && bMessage.Length > 0) {
            networkStream.Write( bMessage, 0, bMessage.Length);
          }
        }
      } catch ( Exception e) {
        return ( e.ToString() );
      }
      return( ErrorCode.E_none.ToString() );
    }

    /// <summary>
    /// read current data
    /// </summary>
    /// <param name="nTimeOut">number of milliseconds for timeout (0 indicates default of no timeout)</param>
    /// <param name="bData">data buffer</param>
    public String ReadData( int nTimeOut, out byte[] bData) {
      bData = null;

      if (networkStream == null) {
        return ( ErrorCode.E_notconnected.ToString() );
      }
      
      // ReceiveTimeout applies to each Read, and 0 waits indefinitely. A timeout comes back as the
      // IOException text.
      NoDelay = false;
      ReceiveTimeout = nTimeOut;

      // Blocks for the first chunk, then keeps reading only while more bytes are already buffered,
      // appending each chunk. For example, a full 8192-byte buffer followed by 100 bytes yields an
      // 8292-byte bData. A read of 0 means the peer closed and returns E_endofstream, with bData
      // holding any earlier chunks.
      do {
          byte[] bInData = new byte[ReceiveBufferSize];

          int n;
          try {
            n = networkStream.Read(bInData, 0, ReceiveBufferSize);
          } catch( System.IO.IOException e ) {
            return ( e.ToString() );
          }

          if (n == 0) {
            return ( ErrorCode.E_endofstream.ToString() );
          }

          if (bData == null) {
            bData = new byte[n];
            System.Array.Copy( bInData, bData, n);
          } else {
            byte[] bTemp = new byte[bData.Length + n];
            System.Array.Copy( bData, bTemp, bData.Length);
            System.Array.Copy( bInData, 0, bTemp, bData.Length, n);
            bData = bTemp;
          }
      } while ( networkStream.DataAvailable );

      return( ErrorCode.E_none.ToString() );
    }

  }  // class MyTcpClient

  public class HttpConnectWS: System.Web.Services.WebService {

    private System.ComponentModel.IContainer components = null;

    //to verify that license exists
    private int nLicense = 0;

    //to track authenticated callers
    static ArrayList alAuthenticated = new ArrayList();
    /// <summary>
    /// Shared by all requests for the life of the app domain, so every issued passcode stays valid
    /// until it restarts.
    /// </summary>
    static int rand = NewPasscodeSeed();

    /// <summary>
    /// Four random bytes become an int, and &amp; int.MaxValue clears the sign bit so the passcode
    /// never contains a minus sign.
    /// </summary>
    private static int NewPasscodeSeed() {
      byte[] bRandom = new byte[4];
      using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) {
        rng.GetBytes(bRandom);
      }
      return ( BitConverter.ToInt32(bRandom, 0) & int.MaxValue );
    }

    // to track TCP connections
    static ArrayList alTcp = new ArrayList();

    public HttpConnectWS() {
      InitializeComponent();
    }

    #region Component Designer generated code
		
    private void InitializeComponent() {
    }
    #endregion

    protected override void Dispose( bool disposing ) {
      if(disposing && components != null) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region local methods

      #region license method
      /// <summary>
      /// verify the license
      /// </summary>
      /// <returns>true if license is valid</returns>
      private bool VerifyLicense() {
        if (nLicense > 0) {
          return ( true);
        }

        try {
          DataSet dsLicense = new DataSet();
          // License.xml is read from the directory above the mapped /HttpConnectWS path on each
          // call. It is checked against the embedded public key for "HttpConnectWS" "1.0", and any
          // exception, such as a missing file, yields false.
          dsLicense.ReadXml(Server.MapPath("/HttpConnectWS") + @"\..\License.xml");
          SolvoVel.LicenseLib.License license = new SolvoVel.LicenseLib.License( false,
            @"<RSAKeyValue><Modulus>0Xn+L/th62kBf0/AzkEweXUWpQvKeUmXgHQbe1CB/B0uewVyG61cV6uJCx0WAGqVY8+4bkQ0SBMHfY5MkfEfDXhZs3eCpBMgaKPD2lsn8ntUoDgGR1be45RaMcfCk+DLUMizbDlhiKLCGW3jNm0MxpEb68C31pXrx9iMzycYvwk=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"
          );
          return ( license.IsValid( dsLicense, "HttpConnectWS", "1.0") );
        }
        catch ( Exception e) {
        }
        return ( false);
      }  // VerifyLicense()
      #endregion license method

      #region security methods

        #region authentication methods
        /// <summary>
        /// Rebuilds the stored passcode (host, '/', rand) and binary-searches the sorted list under
        /// its lock. A license failure is reported before any token check.
        /// </summary>
        private String IsAuthenticated( String sSite) {
          if ( ! VerifyLicense() ) {
            return( ErrorCode.E_nolicense.ToString() );
          }
          sSite += '/' + rand.ToString();
          lock( alAuthenticated ) {
            if ( alAuthenticated.BinarySearch(sSite) < 0 ) {
              return( ErrorCode.E_notoken.ToString() );
            }
          }
          return( ErrorCode.E_none.ToString() );
        }
        /// <summary>
        /// Returns its input with no license or token check.
        /// </summary>
        [WebMethod]
        public string Echo( string sIn) {
          return( sIn );
        }

        [WebMethod]
        public string GetPasscode() {
          // The caller must sign exactly this string with the private key that matches
          // Authenticate's public key.
          return ( Context.Request.ServerVariables["REMOTE_HOST"] + '/' + rand.ToString() );
        }

        [WebMethod]
        public string Authenticate( String sPasscode, byte[] sSignature ) {
          // Rejects a passcode issued for another host or under a different rand.
          if ( sPasscode != Context.Request.ServerVariables["REMOTE_HOST"] + '/' + rand.ToString() ) {
            return ( ErrorCode.E_mismatch.ToString() );
          }

          string xmlPUBLIC_KEY = @"<RSAKeyValue><Modulus>spd72x2qRN7EurqxMR2nFXRIK3zyeCT1Y3MkiXgyf2hIYBi/RQm/kYXGd5lAZQiBEsJnvlzhp76/NIhTIPT6Uf25u1lVWbX+4R6r2Jp1amToHcPL3Bdivg5u7B0R2AHTj84wue8AXO5Pbio//vIGYPR3e3XdWeSKwrFVFDpPOrs=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

          CspParameters cspParams = new CspParameters();
          // The machine key store lets the RSA provider work without a loaded user profile.
          cspParams.Flags = CspProviderFlags.UseMachineKeyStore;

          RSACryptoServiceProvider rsa = new RSACryptoServiceProvider( cspParams);
          rsa.FromXmlString( xmlPUBLIC_KEY);

          lock( alAuthenticated ) {
            // An entry is added only when the SHA1 signature over the UTF-8 passcode is valid and
            // the passcode is not yet listed. Sort after Add keeps BinarySearch valid. Trimming
            // removes index 0, which in the sorted list is the lowest-sorting passcode, leaving at
            // most 100.
            if ( rsa.VerifyData(
              System.Text.Encoding.UTF8.GetBytes(sPasscode), "SHA1", sSignature) 
              && alAuthenticated.BinarySearch(sPasscode) < 0 ) {
                // successful login
                alAuthenticated.Add(sPasscode);
                // delete old entries
                while (alAuthenticated.Count > 100) {
                  alAuthenticated.RemoveAt(0);
                }
                alAuthenticated.Sort();
            }
          }
          // Returns E_none whenever the passcode matches, whatever the signature check decided.
          // Acceptance shows only when later calls pass IsAuthenticated.
          return ( ErrorCode.E_none.ToString() );
        }

        [WebMethod]
        public bool VerifyPassword( Byte[] bMsg ) {
          // Starts true and is cleared by a stale timestamp or by any exception, such as a missing
          // file, bad padding or an unparsable date.
          bool bAuthenticated = true;

          try {
            // get encrypted password
            String sFileName = Server.MapPath("/HttpConnectWS") + @"\..\HCServer.xml";
            DataSet ds = new DataSet();
            ds.ReadXml( sFileName, XmlReadMode.ReadSchema);

            // decrypt message
            Byte[] bPwd = Encoding.UTF8.GetBytes( ds.Tables[0].Rows[0]["cPwd"].ToString() );
            // The DES key is the first 8 UTF-8 bytes of cPwd, padded with '3'. For example, cPwd
            // "abc" gives "abc33333". The same bytes serve as the IV.
            Byte[] bKey = new Byte[8];
            int i;
            for (i = 0; i<bPwd.Length && i<8; ++i) {
              bKey[i] = bPwd[i];
            }
            for ( ; i<8; ++i) {
              bKey[i] = (byte)'3';
            }
           
            DESCryptoServiceProvider descsp = new DESCryptoServiceProvider();

            ICryptoTransform desdecrypt = descsp.CreateDecryptor( bKey, bKey);

            MemoryStream msDecrypt = new MemoryStream( bMsg);
            CryptoStream cryptoDecrypt = new CryptoStream( msDecrypt, desdecrypt, CryptoStreamMode.Read);
            Byte[] bResult = new Byte[128];

            // A single Read of up to 128 bytes is decoded as ASCII and parsed as a date.
            int nCount = cryptoDecrypt.Read( bResult, 0, 128);
            string sResult = Encoding.ASCII.GetString( bResult, 0, nCount );

            //check timestamp or fail
            DateTime dt = DateTime.Parse(sResult);
            // Accepts a timestamp up to 5 minutes behind or ahead of server local time.
            if ( Math.Abs( (DateTime.Now - dt).TotalMinutes ) > 5 ) {
              bAuthenticated = false;
            }
          } catch ( Exception e) {
            bAuthenticated = false;
          }
          return( bAuthenticated );
        }
        #endregion

      #endregion security methods

    #endregion local methods

    /// <summary>
    /// Input to Sent: sServer and nPort select the open connection, and bMessage is written
    /// unchanged.
    /// </summary>
    public struct DataProcessIn {
      public string sServer;
      public int nPort;
      public byte[] bMessage;
    }  // struct dataprocess

    /// <summary>
    /// sDebug holds an ErrorCode name (E_none on success) or exception text. bMessage is filled
    /// only by Receive.
    /// </summary>
    public struct DataProcessOut {
      public byte[] bMessage;
      public string sDebug;
    }  // struct dataprocess

    [ WebMethod]
    public DataProcessOut Connect( String sServer, int nPort ) {
      DataProcessOut dataOut = new DataProcessOut();
      
      // check security (if applicable)
      dataOut.sDebug = IsAuthenticated( Context.Request.ServerVariables["REMOTE_HOST"] );
      // A license or token failure returns its name before alTcp is touched.
      if ( dataOut.sDebug != ErrorCode.E_none.ToString() ) {
        return ( dataOut );
      }
      
      try {
        // make sure we can resolve host
        if (Dns.GetHostByName(sServer) == null) {
          dataOut.sDebug = ErrorCode.E_badserver.ToString();
          return ( dataOut );
        }

        // check port for valid range
        if ( (nPort <= 0) || (nPort > IPEndPoint.MaxPort)) {
          dataOut.sDebug = ErrorCode.E_badport.ToString();
          return ( dataOut);
        }

        MyTcpClient client = new MyTcpClient( sServer, nPort);
        dataOut.sDebug = client.Connect();
        if ( dataOut.sDebug != ErrorCode.E_none.ToString() ) {
          return( dataOut);
        }
        // An existing connection to the same server and port is disconnected and replaced. Sorting
        // with the same comparer keeps alTcp ordered for BinarySearch.
        lock( alTcp ) {
          int n = alTcp.BinarySearch(client, new MyTcpClientComparer() );
          if ( n >= 0 ) {
            ((MyTcpClient)alTcp[n]).Disconnect();
            alTcp.RemoveAt(n);
          }
          alTcp.Add( client );
          alTcp.Sort( new MyTcpClientComparer() );
        }
      } catch(Exception e) {
        dataOut.sDebug = e.ToString();
      }

      return ( dataOut );
    }

    [ WebMethod]
    public DataProcessOut Receive( string sServer, int nPort) {
      DataProcessOut dataOut = new DataProcessOut();

      // check security (if applicable)
      dataOut.sDebug = IsAuthenticated( Context.Request.ServerVariables["REMOTE_HOST"] );
      if ( dataOut.sDebug != ErrorCode.E_none.ToString() ) {
        return ( dataOut );
      }

      // This unconnected client is only the search key, and the stored client replaces it if
      // found.
      MyTcpClient client = new MyTcpClient( sServer, nPort);
      lock( alTcp ) {
        int n = alTcp.BinarySearch(client, new MyTcpClientComparer() );
        if ( n >= 0 ) {      
          client = (MyTcpClient) alTcp[ n ];
        } else {
          client = null;
        }
      }
      // ReadData runs outside the alTcp lock, so it can block until its timeout without delaying
      // other lookups.
      if ( client != null ) {
        // assume 30 second timeout
        dataOut.sDebug = client.ReadData( 30000, out dataOut.bMessage);
      } else {
        dataOut.sDebug = ErrorCode.E_notconnected.ToString();
      }
      return ( dataOut );
    }

    [ WebMethod]
    public String Sent( DataProcessIn dIn ) {
      // check security (if applicable)
      String sDebug = IsAuthenticated( Context.Request.ServerVariables["REMOTE_HOST"] );
      if ( sDebug != ErrorCode.E_none.ToString() ) {
        return( sDebug );
      }

      try {
        // The write happens inside the alTcp lock, so other requests wait until it finishes.
        MyTcpClient client = new MyTcpClient( dIn.sServer, dIn.nPort);
        lock( alTcp ) {
          int n = alTcp.BinarySearch(client, new MyTcpClientComparer() );
          return( n >= 0 ? ((MyTcpClient)alTcp[ n ]).SendData( dIn.bMessage) : ErrorCode.E_notconnected.ToString());
        }
      } catch(Exception e) {
        return( e.ToString() );
      }
    }

    [ WebMethod]
    public DataProcessOut Close( String sServer, int nPort ) {
      DataProcessOut dataOut = new DataProcessOut();
      // check security (if applicable)
      dataOut.sDebug = IsAuthenticated( Context.Request.ServerVariables["REMOTE_HOST"] );
      if ( dataOut.sDebug != ErrorCode.E_none.ToString() ) {
        return ( dataOut );
      }
      // After removal, Receive and Sent for this server and port report E_notconnected until
      // Connect runs again.
      MyTcpClient client = new MyTcpClient( sServer, nPort);
      lock( alTcp ) {
        int n = alTcp.BinarySearch(client, new MyTcpClientComparer() );
        if ( n >= 0 ) {
          ((MyTcpClient)alTcp[ n ]).Disconnect();
          alTcp.RemoveAt(n);
          dataOut.sDebug = ErrorCode.E_none.ToString();
        } else {
          dataOut.sDebug = ErrorCode.E_notconnected.ToString();
        }
      }
      return( dataOut );
    }
  }  // class HttpConnectWS
}  // SolvoVel.HttpConnect.WebService
