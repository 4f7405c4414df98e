/*
 * MyTcpClient is driven against a loopback TcpListener on a port the system picks, and each call
 * returns an ErrorCode name as a string. The tests cover a full send and reply that ends in
 * E_endofstream once the peer closes, and E_notconnected before Connect. They also check the
 * exception text from connecting to a closed port and the order that MyTcpClientComparer gives.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SolvoVel.HttpConnect.WebService;
using Xunit;

namespace SolvoVel.Tests {
  /// <summary>
  /// the TCP relay code behind Connect, Sent, Receive and Close (their licence gate stays closed over HTTP)
  /// </summary>
  public class TcpRelayTests {
    [Fact]
    public void ConnectsSendsReadsReplyAndSeesEndOfStream() {
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      try {
        MyTcpClient client = new MyTcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        Assert.Equal("E_none", client.Connect());
        // Connect has already completed against the listener's backlog, so AcceptSocket takes the
        // queued connection.
        using (Socket server = listener.AcceptSocket()) {
          Assert.Equal("E_none", client.SendData(Encoding.ASCII.GetBytes("ping")));
          byte[] bIn = new byte[4];
          Assert.Equal(4, server.Receive(bIn));
          Assert.Equal("ping", Encoding.ASCII.GetString(bIn));

          server.Send(Encoding.ASCII.GetBytes("pong"));
          byte[] bData;
          Assert.Equal("E_none", client.ReadData(5000, out bData));
          Assert.Equal("pong", Encoding.ASCII.GetString(bData));
        }
        byte[] bRest;
        // The server socket was disposed when the using block ended, so the next read reaches end
        // of stream.
        Assert.Equal("E_endofstream", client.ReadData(5000, out bRest));
        client.Disconnect();
      } finally {
        listener.Stop();
      }
    }

    [Fact]
    public void NotConnectedAndClosedPortAreReported() {
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int nPort = ((IPEndPoint)listener.LocalEndpoint).Port;
      // Stopping the listener leaves a known port with nothing listening on it.
      listener.Stop();

      MyTcpClient client = new MyTcpClient("127.0.0.1", nPort);
      byte[] bData;
      Assert.Equal("E_notconnected", client.ReadData(1000, out bData));
      Assert.Equal("E_notconnected", client.SendData(new byte[] { 1 }));
      // Connect failures come back as text naming the exception rather than as an ErrorCode name.
      Assert.Contains("SocketException", client.Connect());
    }

    [Fact]
    public void ComparerOrdersByServerThenPort() {
      ArrayList al = new ArrayList {
        new MyTcpClient("B.example", 1), new MyTcpClient("a.example", 9), new MyTcpClient(" a.example ", 2)
      };
      al.Sort(new MyTcpClientComparer());
      // sServer comes back trimmed and lower-cased, so sorting by server, then port, gives a:2,
      // a:9, b:1.
      Assert.Equal(new[] { "a.example:2", "a.example:9", "b.example:1" },
        Array.ConvertAll(al.ToArray(), o => ((MyTcpClient)o).sServer + ":" + ((MyTcpClient)o).nPort));
      // The search name is matched regardless of case, so A.EXAMPLE with port 9 lands on index 1.
      Assert.Equal(1, al.BinarySearch(new MyTcpClient("A.EXAMPLE", 9), new MyTcpClientComparer()));
      Assert.Throws<ArgumentException>(() => new MyTcpClientComparer().Compare(al[0], "a.example"));
    }
  }
}
