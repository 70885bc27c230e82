/*
 * Drives one TCP socket, held in field socket, from the window's buttons. Open creates and connects the
 * socket. The three send handlers write ASCII bytes to it and read one reply, and Close
 * disconnects it. The send handlers act only when socket is non-null. They send the text raw, or framed
 * as 0x02, text, 0x03 plus a check byte that Utils computes. Each send waits 200 ms, then does one
 * blocking Receive of up to 8192 bytes, decoded as UTF-8 into blkResponse; a peer that sends
 * nothing for 5 s makes it throw. Every exception is caught and passed to Utils.LogMsg with the
 * same log file.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using AlteRel;

using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Text;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Data;
using System.Security.AccessControl;

namespace TestSendCommandSocket.Views
{

    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            lblGIT.Text = "GIT: " + ThisAssembly.Git.Sha;
            // The Connected label stays hidden until a Connect succeeds.
            ShowConnected(false);   

        }

		/// <summary>
		/// Null until the first Open click; each Open closes it and replaces it with a new socket.
		/// </summary>
		Socket? socket = null;

        /// <summary>
        /// A relative path, so it resolves against the process's working directory.
        /// </summary>
        string logfile = "sendcommands.log";

		private void btnCloseSocket_Click(object sender, RoutedEventArgs e)
		{
			try
			{
                if (socket != null)
                {
                    // Disconnect(false) means this socket object cannot be reconnected, which is
                    // why Open always builds a new one.
                    socket.Disconnect(false);
                    socket.Close();
                    ShowConnected(false);
                }

            }
			catch (Exception ex)
			{
                socket?.Close();
                Utils.LogMsg("btnCloseSocket_Click", logfile, ex, 0, DateTime.Now, true, true, LogLevel.DEBUG);

            }
        }

		private void btnOpenSocket_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The socket is created before the address and port are parsed, so a parse or
				// Connect failure still leaves socket pointing at this unconnected socket.
				socket?.Close();
				socket = new Socket(AddressFamily.InterNetwork, 
                    SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 5000 };
                IPAddress ipAddress = IPAddress.Parse(String.IsNullOrEmpty(txtIPAddress.Text)?string.Empty: txtIPAddress.Text);   
                IPEndPoint ipEndPoint = new IPEndPoint(ipAddress, int.Parse(String.IsNullOrEmpty(txtTCPPort.Text)?string.Empty:txtTCPPort.Text));
				socket.Connect(ipEndPoint);
                ShowConnected(true);

            }
			catch (Exception ex)
			{
                ShowConnected(false);
                Utils.LogMsg("btnOpenSocket_Click", logfile, ex, 0, DateTime.Now, true, true, LogLevel.DEBUG);

            }
        }

		private void btnSendMessage_Click(object sender, RoutedEventArgs e)
		{
			try
			{
                if (socket != null &&  txtMessageToSend.Text != null)
                {
                    socket.Send(Encoding.ASCII.GetBytes(txtMessageToSend.Text));
                    // The pause lets more of the reply arrive before the single Receive. Any bytes
                    // beyond that one read, or beyond 8192, are not shown.
                    Thread.Sleep(200);
                        byte[] bytes = new byte[8192];
                        int bytesRec = socket.Receive(bytes);
                        char[] chars = new char[bytesRec];
                        Decoder d = Encoding.UTF8.GetDecoder();
                        d.GetChars(bytes, 0, bytesRec, chars, 0);
                        blkResponse.Text = new string(chars);
                }

			}
			catch (Exception ex)
			{
                Utils.LogMsg("btnSendMessage_Click", logfile, ex, 0, DateTime.Now, true, true, LogLevel.DEBUG);
            }
        }

		private void btnResetResponse_Click(object sender, RoutedEventArgs e)
		{
			try
			{
                blkResponse.Text = string.Empty;
            }
			catch (Exception ex)
			{
                Utils.LogMsg("btnResetResponse_Click", logfile, ex, 0, DateTime.Now, true, true, LogLevel.DEBUG);
            }
        }


		private void btnPAMPIBSend_Click(object sender, RoutedEventArgs e)
		{
			try
			{
                if (socket != null &&  txtMessageToSend.Text != null)
                {
                    // add header, trailer and check digit to message
                    string frame = Convert.ToChar(0x02).ToString() + txtMessageToSend.Text + Convert.ToChar(0x03).ToString();
                    // The LRC covers the text and the trailing 0x03 but not the leading 0x02. For
                    // "AB", the bytes checked are 'A', 'B', 0x03.
                    byte[] checkedBytes = Encoding.ASCII.GetBytes(frame.Substring(1)); // skip starting 0x02 byte
                    byte lrc = Utils.calculateLRC(checkedBytes);   
                    // Encoding.ASCII on the next line turns any check byte above 0x7F into '?'.
                    frame = frame + Convert.ToChar(lrc).ToString();  

                    socket.Send(Encoding.ASCII.GetBytes(frame));
                    Thread.Sleep(200);
                        byte[] bytesReceived = new byte[8192];
                        int bytesRec = socket.Receive(bytesReceived);
                        char[] chars = new char[bytesRec];
                        Decoder d = Encoding.UTF8.GetDecoder();
                        d.GetChars(bytesReceived, 0, bytesRec, chars, 0);
                        // The reply goes through Utils.ExtractControlChars before it is displayed.
                        blkResponse.Text = Utils.ExtractControlChars(new string(chars));

                }

            }
			catch (Exception ex)
			{
                Utils.LogMsg("btnPAMPIBSend_Click", logfile, ex, 0, DateTime.Now, true, true, LogLevel.DEBUG);

            }
        }
		private void btnPCCSend_Click(object sender, RoutedEventArgs e)
		{
			try
			{
                if (socket != null && txtMessageToSend.Text != null)
                {
                    // add header, trailer and check digit to message
                    string frame = Convert.ToChar(0x02).ToString() + txtMessageToSend.Text + Convert.ToChar(0x03).ToString();
                    // Unlike the PAM/PIB handler, this check digit is computed over the whole
                    // frame, including the leading 0x02.
                    byte[] checkedBytes = Encoding.ASCII.GetBytes(frame);
                    byte checkDigit = Utils.calculateCheckDigit(checkedBytes);
                    frame = frame + Convert.ToChar(checkDigit).ToString();

                    socket.Send(Encoding.ASCII.GetBytes(frame));
                    Thread.Sleep(200);
                        byte[] bytesReceived = new byte[8192];
                        int bytesRec = socket.Receive(bytesReceived);
                        char[] chars = new char[bytesRec];
                        Decoder d = Encoding.UTF8.GetDecoder();
                        d.GetChars(bytesReceived, 0, bytesRec, chars, 0);
                        blkResponse.Text = Utils.ExtractControlChars(new string(chars));

                }

            }
			catch (Exception ex)
			{
                Utils.LogMsg("btnPCCSend_Click", logfile, ex, 0, DateTime.Now, true, true, LogLevel.DEBUG);

            }
        }

		private void btnExit_Click(object sender, RoutedEventArgs e)
		{
            // Ends the process at once, without calling Close on the socket.
            Environment.Exit(0);
		}

	

		private void ShowConnected(bool connected)
		{
            // Only visibility changes; the label's text is fixed in the layout.
            lblConnected.IsVisible = connected;
		}

	}
}
