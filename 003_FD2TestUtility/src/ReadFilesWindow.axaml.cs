/*
 * Sends one device command per button through delegates from the owner, logs the command with the
 * raw and display replies in ResponseBox, and then acts on the reply. A *CR reply is unframed,
 * checked against a fixed header and base64-decoded into XML to save. *V commands instead return a
 * redirect; the window then connects over TCP to the owner's host, requests the transfer and
 * gathers ordered chunks until an end packet. Both paths end in a save step that uses
 * fixedSaveFolder with a timestamped name when a folder was picked, and a save dialog otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using FD2TestUtility.Models;

namespace FD2TestUtility
{
    public partial class ReadFilesWindow : Window
    {
        /// <summary>
        /// Supplied by the owner; it takes the command text and the raw-mode flag and returns the
        /// reply pair shown in the box. It is called synchronously, so the click handler waits
        /// until it returns.
        /// </summary>
        private readonly Func<string, bool, PccExchangeResult> sendCommand;
        /// <summary>
        /// May be null; SendAndMaybeSaveAsync checks it before invoking, so a null delegate simply
        /// skips copying.
        /// </summary>
        private readonly Action<string, string> copyToMain;
        /// <summary>
        /// Queried at the moment of each binary transfer rather than at construction, so the host
        /// is whatever the owner reports then.
        /// </summary>
        private readonly Func<string> getTransferHost;
        /// <summary>
        /// Only the folder picker assigns this field; text typed into SaveFolderBox is not read
        /// back. While it is null or empty, both save paths fall back to a save dialog.
        /// </summary>
        private string fixedSaveFolder;

        /// <summary>
        /// The click handlers are attached after InitializeComponent because the named controls are
        /// created there.
        /// </summary>
        public ReadFilesWindow(
            Func<string, bool, PccExchangeResult> sendCommand,
            Action<string, string> copyToMain,
            Func<string> getTransferHost)
        {
            this.sendCommand = sendCommand;
            this.copyToMain = copyToMain;
            this.getTransferHost = getTransferHost;

            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            BtnReadConfig.Click += BtnReadConfig_Click;
            BtnLogs.Click += BtnLogs_Click;
            BtnJson.Click += BtnJson_Click;
            BtnDb.Click += BtnDb_Click;
            BtnReader.Click += BtnReader_Click;
            BtnLicense.Click += BtnLicense_Click;
            BtnPie.Click += BtnPie_Click;
            BtnChooseFolder.Click += BtnChooseFolder_Click;
            BtnClear.Click += BtnClear_Click;
            BtnClose.Click += BtnClose_Click;
        }

        // ------------------------------------------------------------
        // Save folder chooser
        // ------------------------------------------------------------

        private async void BtnChooseFolder_Click(object sender, RoutedEventArgs e)
        {
            FolderPickerOpenOptions options = new FolderPickerOpenOptions();
            options.AllowMultiple = false;

            // With AllowMultiple off, the picker returns at most one folder; an empty list means
            // the dialog was dismissed, and the previous folder stays.
            IReadOnlyList<IStorageFolder> folders = await StorageProvider.OpenFolderPickerAsync(options);
            if (folders != null && folders.Count > 0)
            {
                // Path is a URI and LocalPath turns it into a file system path; a null or empty
                // result leaves fixedSaveFolder unchanged.
                string folderPath = folders[0].Path?.LocalPath;
                if (!string.IsNullOrEmpty(folderPath))
                {
                    fixedSaveFolder = folderPath;
                    SaveFolderBox.Text = folderPath;
                }
            }
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            ResponseBox.Text = string.Empty;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // ------------------------------------------------------------
        // Button handlers
        // ------------------------------------------------------------

        private async void BtnReadConfig_Click(object sender, RoutedEventArgs e)
        {
            // Each button passes its command, the base file name and the extension used when
            // saving.
            await SendAndMaybeSaveAsync("*CR", "config", ".xml");
        }
            
        private async void BtnLogs_Click(object sender, RoutedEventArgs e)
        {
            await SendAndMaybeSaveAsync("*VL", "logs", ".zip");
        }

        private async void BtnJson_Click(object sender, RoutedEventArgs e)
        {
            await SendAndMaybeSaveAsync("*VJ", "json", ".zip");
        }

        private async void BtnDb_Click(object sender, RoutedEventArgs e)
        {
            await SendAndMaybeSaveAsync("*VD", "db", ".zip");
        }

        private async void BtnReader_Click(object sender, RoutedEventArgs e)
        {
            await SendAndMaybeSaveAsync("*VR", "reader", ".zip");
        }

        private async void BtnLicense_Click(object sender, RoutedEventArgs e)
        {
            await SendAndMaybeSaveAsync("*VC", "license", ".zip");
        }

        private async void BtnPie_Click(object sender, RoutedEventArgs e)
        {
            // With a fixed folder this becomes a name such as solrenix-pie-data-yyyy-MM-dd-HHmmss.zip.
            await SendAndMaybeSaveAsync("*VP", "pie-data", ".zip");
        }

        // ------------------------------------------------------------
        // Main exchange logic
        // ------------------------------------------------------------

        private async Task SendAndMaybeSaveAsync(string command, string suggestedName, string suggestedExt)
        {
            // The flag is read once and only forwarded to sendCommand; the box below always shows
            // both the raw and the display form.
            bool rawMode = RawCheck.IsChecked == true;
            PccExchangeResult result = sendCommand(command, rawMode);

            // The box is cleared after the exchange returns, so it only ever holds the log of the
            // latest command.
            ResponseBox.Text = string.Empty;
            AppendLine("TX: " + command);
            AppendLine(string.Empty);

            AppendLine("PCC RAW RX:");
            AppendLine(result.RawResponse);
            AppendLine(string.Empty);

            AppendLine("PCC DISPLAY RX:");
            AppendLine(result.DisplayResponse);

            if (UpdateMainCheck.IsChecked == true && copyToMain != null)
            {
                // The raw reply is copied whatever the raw-mode checkbox says.
                copyToMain.Invoke(command, result.RawResponse);
            }

            // An ordinal exact match means only *CR takes the config path, and the return keeps it
            // out of the binary branch.
            if (string.Equals(command, "*CR", StringComparison.Ordinal))
            {
                await TryDecodeAndSaveConfigAsync(result.RawResponse, suggestedName);
                return;
            }

            // Commands that are neither *CR nor *V... stop after the display step, and nothing is
            // saved.
            if (IsBinaryTransferCommand(command))
            {
                await TryHandleBinaryTransferAsync(result.RawResponse, suggestedName, suggestedExt);
            }
        }

        /// <summary>
        /// Example: *VL and *VP give true; *V fails the length check and *CR fails the
        /// second-character check.
        /// </summary>
        private bool IsBinaryTransferCommand(string command)
        {
            if (string.IsNullOrEmpty(command))
            {
                return false;
            }

            if (command.Length < 3)
            {
                return false;
            }

            return command[0] == '*' && command[1] == 'V';
        }

        private async Task TryDecodeAndSaveConfigAsync(string rawResponse, string suggestedName)
        {
            if (string.IsNullOrEmpty(rawResponse))
            {
                return;
            }

            // An empty result means the STX/ETX framing was absent, which is reported apart from a
            // payload that is too short.
            string payload = ExtractPccPayload(rawResponse);
            if (string.IsNullOrEmpty(payload))
            {
                AppendLine("[error] invalid PCC frame for config response.");
                return;
            }

            // The layout read below is one marker char, a 12-digit byte length, a 19-digit ticks
            // value, then base64, so 32 is the smallest size that holds the fixed header. Example:
            // 'a' + '000000000042' + nineteen tick digits + the base64 of 42 bytes.
            if (payload.Length < 32)
            {
                AppendLine("[error] config payload too short.");
                return;
            }

            if (payload[0] != 'a')
            {
                AppendLine("[error] config payload does not start with 'a'.");
                return;
            }

            // Substring(1, 12) covers positions 1-12 and Substring(13, 19) covers positions 13-31.
            // NumberStyles.Integer allows a leading sign and surrounding white space, so
            // space-padded fields still parse.
            if (!long.TryParse(payload.Substring(1, 12), NumberStyles.Integer, CultureInfo.InvariantCulture, out long length))
            {
                AppendLine("[error] invalid config length field.");
                return;
            }

            if (!long.TryParse(payload.Substring(13, 19), NumberStyles.Integer, CultureInfo.InvariantCulture, out long ticks))
            {
                AppendLine("[error] invalid config ticks field.");
                return;
            }

            // Everything from position 32 on is base64. An empty remainder decodes to zero bytes,
            // which leads to the no-config-XML warning in SaveConfigXmlAsync.
            string base64 = payload.Substring(32);
            byte[] xmlBytes;

            try
            {
                xmlBytes = Convert.FromBase64String(base64);
            }
            catch
            {
                AppendLine("[error] invalid base64 in config payload.");
                return;
            }

            // A mismatch only warns; the decoded bytes are still saved.
            if (xmlBytes.Length != length)
            {
                AppendLine("[warning] decoded length mismatch. expected=" +
                           length.ToString(CultureInfo.InvariantCulture) +
                           " actual=" +
                           xmlBytes.Length.ToString(CultureInfo.InvariantCulture));
            }

            // new DateTime throws for ticks outside its range, including negative values the parse
            // above accepts. The catch turns that into a warning, and the save still goes ahead.
            try
            {
                DateTime lastWriteUtc = new DateTime(ticks, DateTimeKind.Utc);
                AppendLine("CONFIG LAST WRITE UTC: " +
                           lastWriteUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            }
            catch
            {
                AppendLine("[warning] invalid ticks value in config payload.");
            }

            // The bytes are read as UTF-8, and SaveConfigXmlAsync writes the text back as UTF-8.
            string xmlText = Encoding.UTF8.GetString(xmlBytes);
            await SaveConfigXmlAsync(xmlText, suggestedName);
        }

        private async Task SaveConfigXmlAsync(string xmlText, string suggestedName)
        {
            if (string.IsNullOrEmpty(xmlText))
            {
                AppendLine("[warning] no config XML to save.");
                return;
            }

            // if a fixed folder is selected, save there, and give them a timestamp file name
            if (!string.IsNullOrEmpty(fixedSaveFolder))
            {
                // The time is local with one-second resolution, so the file becomes
                // solrenix-config-yyyy-MM-dd-HHmmss.xml, and a second save within the same second
                // targets the same name.
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd-HHmmss", CultureInfo.InvariantCulture);
                string fileName = "solrenix-" + suggestedName + "-" + timestamp + ".xml";
                string fullPath = Path.Combine(fixedSaveFolder, fileName);

                try
                {
                    await File.WriteAllTextAsync(fullPath, xmlText, Encoding.UTF8);
                    AppendLine("Saved config to: " + fullPath);
                }
                catch (Exception ex)
                {
                    // Write failures are logged to the box rather than passed up to the click
                    // handler.
                    AppendLine("[error] " + ex.Message);
                }

                return;
            }

            // Without a fixed folder the user is asked on every save, and the dialog's choice is
            // not kept as the fixed folder.
            FilePickerSaveOptions options = new FilePickerSaveOptions();
            options.Title = "Save SOLRENIX config";
            options.SuggestedFileName = suggestedName + ".xml";
            options.DefaultExtension = "xml";
            options.FileTypeChoices = new List<FilePickerFileType>
            {
                new FilePickerFileType("XML file")
                {
                    Patterns = new List<string> { "*.xml" }
                },
                new FilePickerFileType("All files")
                {
                    Patterns = new List<string> { "*" }
                }
            };

            // Null means the dialog was dismissed.
            IStorageFile saveFile = await StorageProvider.SaveFilePickerAsync(options);
            if (saveFile == null)
            {
                AppendLine("[info] save canceled.");
                return;
            }

            string dest = saveFile.Path?.LocalPath;
            if (string.IsNullOrEmpty(dest))
            {
                AppendLine("[error] selected save path is empty.");
                return;
            }

            try
            {
                await File.WriteAllTextAsync(dest, xmlText, Encoding.UTF8);
                AppendLine("Saved config to: " + dest);
            }
            catch (Exception ex)
            {
                AppendLine("[error] " + ex.Message);
            }
        }

        /// <summary>
        /// The steps run in order: parse the redirect from the reply, log its fields, get the host,
        /// receive all chunks, then save. Any step that fails logs a message and stops the later
        /// ones.
        /// </summary>
        private async Task TryHandleBinaryTransferAsync(string rawResponse, string suggestedName, string suggestedExt)
        {
            BinaryTransferRedirect redirect;
            if (!TryParseBinaryTransferRedirect(rawResponse, out redirect))
            {
                AppendLine(string.Empty);
                AppendLine("[error] PCC response did not contain a valid VTP redirect.");
                return;
            }

            AppendLine(string.Empty);
            AppendLine("TRANSFER REDIRECT:");
            // The id is shown zero-padded to four digits, the same form used in the VBR request.
            AppendLine("transferId=" + redirect.TransferId.ToString("0000", CultureInfo.InvariantCulture));
            AppendLine("port=" + redirect.Port.ToString(CultureInfo.InvariantCulture));
            AppendLine("totalSize=" + redirect.TotalSize.ToString(CultureInfo.InvariantCulture));
            AppendLine("chunkSize=" + redirect.ChunkSize.ToString(CultureInfo.InvariantCulture));
            AppendLine("chunkCount=" + redirect.ChunkCount.ToString(CultureInfo.InvariantCulture));

            // The host comes from the owner, while the port comes from the redirect.
            string transferHost = getTransferHost();
            if (string.IsNullOrWhiteSpace(transferHost))
            {
                AppendLine("[error] transfer host is empty.");
                return;
            }

            // ReceiveBinaryTransferAsync logs its own errors, so a failed receive just returns
            // here.
            BinaryTransferReceiveResult receive = await ReceiveBinaryTransferAsync(transferHost, redirect);
            if (!receive.Success)
            {
                return;
            }

            // from here, when the user saves a file, use their prior selected folder.
            await SaveBytesAsync(receive.Data, suggestedName, suggestedExt);
        }

        /// <summary>
        /// The payload is read at fixed offsets: VTP, a 4-digit transfer id, a 5-digit port, a
        /// 10-digit total size, a 4-digit chunk size and a 6-digit chunk count, 32 characters in
        /// all. Example: VTP0007050010000012345102400013 gives id 7, port 5001, 12345 bytes,
        /// 1024-byte chunks and 13 chunks. Characters after position 31 are ignored.
        /// </summary>
        private bool TryParseBinaryTransferRedirect(string rawResponse, out BinaryTransferRedirect redirect)
        {
            // Assigned first so that the out parameter holds a fresh object on every false return.
            redirect = new BinaryTransferRedirect();

            if (string.IsNullOrEmpty(rawResponse))
            {
                return false;
            }

            string payload = ExtractPccPayload(rawResponse);
            if (string.IsNullOrEmpty(payload))
            {
                return false;
            }

            if (!payload.StartsWith("VTP", StringComparison.Ordinal))
            {
                return false;
            }

            if (payload.Length < 32)
            {
                return false;
            }

            // Any field that does not parse as a number fails the whole redirect.
            if (!int.TryParse(payload.Substring(3, 4), NumberStyles.Integer, CultureInfo.InvariantCulture, out int transferId))
            {
                return false;
            }

            if (!int.TryParse(payload.Substring(7, 5), NumberStyles.Integer, CultureInfo.InvariantCulture, out int port))
            {
                return false;
            }

            if (!long.TryParse(payload.Substring(12, 10), NumberStyles.Integer, CultureInfo.InvariantCulture, out long totalSize))
            {
                return false;
            }

            if (!int.TryParse(payload.Substring(22, 4), NumberStyles.Integer, CultureInfo.InvariantCulture, out int chunkSize))
            {
                return false;
            }

            if (!int.TryParse(payload.Substring(26, 6), NumberStyles.Integer, CultureInfo.InvariantCulture, out int chunkCount))
            {
                return false;
            }

            // Zero is rejected for the id, port, chunk size and chunk count, but a total size of
            // zero passes.
            if (transferId <= 0)
            {
                return false;
            }

            if (port <= 0)
            {
                return false;
            }

            if (totalSize < 0)
            {
                return false;
            }

            if (chunkSize <= 0)
            {
                return false;
            }

            if (chunkCount <= 0)
            {
                return false;
            }

            redirect.TransferId = transferId;
            redirect.Port = port;
            redirect.TotalSize = totalSize;
            redirect.ChunkSize = chunkSize;
            redirect.ChunkCount = chunkCount;

            return true;
        }

        /// <summary>
        /// Takes the text between the first STX (0x02) and the last ETX (0x03), dropping anything
        /// before STX, such as an ACK, and anything after ETX. Example: ACK STX 'abc' ETX gives
        /// stx=1, etx=5 and Substring(2, 3) = 'abc'. It returns empty when STX is missing, when no
        /// ETX follows it, or when nothing lies between them.
        /// </summary>
        private string ExtractPccPayload(string rawResponse)
        {
            int stx = rawResponse.IndexOf((char)0x02);
            int etx = rawResponse.LastIndexOf((char)0x03);

            if (stx < 0 || etx <= stx)
            {
                return string.Empty;
            }

            return rawResponse.Substring(stx + 1, etx - stx - 1);
        }

        /// <summary>
        /// Opens a new TCP connection for each transfer, sends VBR plus the four-digit id, and then
        /// reads packets tagged by a three-byte ASCII type until an end packet. Success is set only
        /// when a VBE packet with the expected id arrives. Every other exit, exceptions included,
        /// returns the result with Success not set and no data.
        /// </summary>
        private async Task<BinaryTransferReceiveResult> ReceiveBinaryTransferAsync(string host, BinaryTransferRedirect redirect)
        {
            BinaryTransferReceiveResult result = new BinaryTransferReceiveResult();

            try
            {
                AppendLine(string.Empty);
                AppendLine("BINARY CONNECT: " + host + ":" + redirect.Port.ToString(CultureInfo.InvariantCulture));

                using (TcpClient client = new TcpClient())
                {
                    await client.ConnectAsync(host, redirect.Port);
                    // NoDelay turns off Nagle's algorithm, so the short request is sent without
                    // being held back.
                    client.NoDelay = true;

                    using (NetworkStream stream = client.GetStream())
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // Example: transfer id 7 gives the ASCII request VBR0007, seven bytes.
                        string requestText = "VBR" + redirect.TransferId.ToString("0000", CultureInfo.InvariantCulture);
                        byte[] requestBytes = Encoding.ASCII.GetBytes(requestText);

                        AppendLine("BINARY TX ASCII: " + requestText);
                        AppendLine("BINARY TX HEX  : " + ToHex(requestBytes, requestBytes.Length));

                        await stream.WriteAsync(requestBytes, 0, requestBytes.Length);
                        await stream.FlushAsync();

                        // Chunks must arrive numbered 0, 1, 2 and so on in order; each accepted
                        // chunk advances this counter.
                        int expectedChunkIndex = 0;

                        while (true)
                        {
                            // Every packet starts with a three-byte type. A connection closed
                            // partway through a packet makes ReadExactAsync throw, and the outer
                            // catch logs it.
                            byte[] packetTypeBytes = await ReadExactAsync(stream, 3);
                            string packetType = Encoding.ASCII.GetString(packetTypeBytes);

                            if (string.Equals(packetType, "VBC", StringComparison.Ordinal))
                            {
                                // The VBC header is 8 big-endian bytes: a 2-byte transfer id, a
                                // 4-byte chunk index and a 2-byte payload length. Example: 00 07
                                // 00 00 00 02 04 00 gives id 7, index 2, length 1024. The length
                                // field limits a chunk to 65535 bytes.
                                byte[] header = await ReadExactAsync(stream, 8);

                                int transferId = (header[0] << 8) | header[1];
                                // An index whose top byte has its high bit set comes out negative
                                // and so fails the order check below.
                                int chunkIndex = (header[2] << 24) | (header[3] << 16) | (header[4] << 8) | header[5];
                                int payloadLength = (header[6] << 8) | header[7];

                                // A zero length reads nothing and yields an empty chunk that still
                                // counts toward the order.
                                byte[] payloadChunk = await ReadExactAsync(stream, payloadLength);

                                AppendLine("BINARY RX CHUNK: transferId=" + transferId.ToString("0000", CultureInfo.InvariantCulture)
                                           + " chunkIndex=" + chunkIndex.ToString(CultureInfo.InvariantCulture)
                                           + " length=" + payloadLength.ToString(CultureInfo.InvariantCulture));

                                // Only the first 64 bytes are hex-dumped; ToHex appends ' ...'
                                // when more follow.
                                AppendLine("BINARY RX HEX  : " + ToHex(payloadChunk, Math.Min(payloadChunk.Length, 64)));

                                // A chunk for another id, or one out of order, ends the whole
                                // transfer, and nothing received so far is saved.
                                if (transferId != redirect.TransferId)
                                {
                                    AppendLine("[error] chunk transferId mismatch.");
                                    return result;
                                }

                                if (chunkIndex != expectedChunkIndex)
                                {
                                    AppendLine("[error] unexpected chunk order. expected="
                                               + expectedChunkIndex.ToString(CultureInfo.InvariantCulture)
                                               + " actual="
                                               + chunkIndex.ToString(CultureInfo.InvariantCulture));
                                    return result;
                                }

                                // Chunks are appended as they arrive, which the index check makes
                                // the same as index order.
                                ms.Write(payloadChunk, 0, payloadChunk.Length);
                                expectedChunkIndex++;
                                continue;
                            }

                            if (string.Equals(packetType, "VBE", StringComparison.Ordinal))
                            {
                                // The VBE body is 6 big-endian bytes: a 2-byte transfer id and a
                                // 4-byte chunk count.
                                byte[] endBytes = await ReadExactAsync(stream, 6);

                                int transferIdEnd = (endBytes[0] << 8) | endBytes[1];
                                int chunkCountEnd = (endBytes[2] << 24) | (endBytes[3] << 16) | (endBytes[4] << 8) | endBytes[5];

                                AppendLine("BINARY RX END  : transferId=" + transferIdEnd.ToString("0000", CultureInfo.InvariantCulture)
                                           + " chunkCount=" + chunkCountEnd.ToString(CultureInfo.InvariantCulture));

                                if (transferIdEnd != redirect.TransferId)
                                {
                                    AppendLine("[error] end packet transferId mismatch.");
                                    return result;
                                }

                                // A chunk count that differs from the redirect only warns, and the
                                // data is kept.
                                if (chunkCountEnd != redirect.ChunkCount)
                                {
                                    AppendLine("[warning] end packet chunkCount mismatch. expected=" + redirect.ChunkCount.ToString(CultureInfo.InvariantCulture)
                                               + " actual=" + chunkCountEnd.ToString(CultureInfo.InvariantCulture));
                                }
                                break;
                            }

                            // Any other type leaves the stream impossible to parse further, so the
                            // transfer stops.
                            AppendLine("[error] unknown binary packet type: " + packetType);
                            return result;
                        }

                        // Reached only through the break after a VBE packet with a matching id.
                        result.Data = ms.ToArray();
                        result.Success = true;

                        AppendLine("BINARY TOTAL BYTES: " + result.Data.Length.ToString(CultureInfo.InvariantCulture));

                        // A size that differs from the redirect's TotalSize only warns; the data
                        // is still returned as a success and saved.
                        if (result.Data.Length != redirect.TotalSize)
                        {
                            AppendLine("[warning] total byte count mismatch. expected="
                                       + redirect.TotalSize.ToString(CultureInfo.InvariantCulture)
                                       + " actual="
                                       + result.Data.Length.ToString(CultureInfo.InvariantCulture));
                        }

                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                // Connection failures, early closes and other exceptions all end here, with the
                // message logged and the unsuccessful result returned.
                AppendLine("[error] " + ex.Message);
                return result;
            }
        }

        /// <summary>
        /// NetworkStream.ReadAsync may return fewer bytes than requested, so this loops until
        /// length bytes have arrived. Example: asking for 8 bytes and receiving 5 then 3 ends with
        /// offset 8. A read of 0 means the peer closed and is raised as IOException. A length of 0
        /// returns an empty array without reading.
        /// </summary>
        private async Task<byte[]> ReadExactAsync(NetworkStream stream, int length)
        {
            byte[] buffer = new byte[length];
            int offset = 0;

            while (offset < length)
            {
                int n = await stream.ReadAsync(buffer, offset, length - offset);
                if (n <= 0)
                {
                    throw new IOException("Remote side closed connection before expected number of bytes were received.");
                }

                offset += n;
            }

            return buffer;
        }

        /// <summary>
        /// Makes the same choice as the config save: a timestamped name in the fixed folder, or
        /// else a save dialog. Empty data, including a completed zero-byte transfer, is not
        /// written.
        /// </summary>
        private async Task SaveBytesAsync(byte[] bytes, string suggestedName, string suggestedExt)
        {
            if (bytes == null || bytes.Length == 0)
            {
                AppendLine("[warning] nothing to save.");
                return;
            }

            if (!string.IsNullOrEmpty(fixedSaveFolder))
            {
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd-HHmmss", CultureInfo.InvariantCulture);
                string fileName = "solrenix-" + suggestedName + "-" + timestamp + suggestedExt;
                string fullPath = Path.Combine(fixedSaveFolder, fileName);

                try
                {
                    await File.WriteAllBytesAsync(fullPath, bytes);
                    AppendLine("Saved to: " + fullPath);
                }
                catch (Exception ex)
                {
                    AppendLine("[error] " + ex.Message);
                }

                return;
            }

            FilePickerSaveOptions options = new FilePickerSaveOptions();
            options.Title = "Save SOLRENIX file";
            options.SuggestedFileName = suggestedName + suggestedExt;
            // DefaultExtension takes the extension without its dot, so .zip becomes zip.
            options.DefaultExtension = suggestedExt.TrimStart('.');

            List<FilePickerFileType> choices = new List<FilePickerFileType>();
            // The first file type follows the extension: .xml gets an XML entry, and every other
            // extension gets the ZIP entry.
            if (string.Equals(suggestedExt, ".xml", StringComparison.OrdinalIgnoreCase))
            {
                choices.Add(new FilePickerFileType("XML file") { Patterns = new List<string> { "*.xml" } });
            }
            else
            {
                choices.Add(new FilePickerFileType("ZIP archive") { Patterns = new List<string> { "*.zip" } });
            }

            choices.Add(new FilePickerFileType("All files") { Patterns = new List<string> { "*" } });

            options.FileTypeChoices = choices;

            IStorageFile saveFile = await StorageProvider.SaveFilePickerAsync(options);
            if (saveFile == null)
            {
                AppendLine("[info] save canceled.");
                return;
            }

            string dest = saveFile.Path?.LocalPath;
            if (string.IsNullOrEmpty(dest))
            {
                AppendLine("[error] selected save path is empty.");
                return;
            }

            try
            {
                await File.WriteAllBytesAsync(dest, bytes);
                AppendLine("Saved to: " + dest);
            }
            catch (Exception ex)
            {
                AppendLine("[error] " + ex.Message);
            }
        }

        /// <summary>
        /// Formats up to count bytes as uppercase two-digit hex separated by spaces, and adds '
        /// ...' when bytes were left out. Example: bytes 56 42 52 with count 2 give '56 42 ...'. It
        /// returns empty for null, empty input or a count of zero or less.
        /// </summary>
        private string ToHex(byte[] bytes, int count)
        {
            if (bytes == null || bytes.Length == 0 || count <= 0)
            {
                return string.Empty;
            }

            int actual = Math.Min(bytes.Length, count);
            StringBuilder sb = new StringBuilder(actual * 3);

            for (int i = 0; i < actual; i++)
            {
                if (i > 0)
                {
                    sb.Append(' ');
                }

                sb.Append(bytes[i].ToString("X2", CultureInfo.InvariantCulture));
            }

            if (actual < bytes.Length)
            {
                sb.Append(" ...");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Rebuilds the whole Text on each call and adds a newline only between lines, so the first
        /// line has no leading break. An empty string still adds a line, which is how the blank
        /// separator lines are made.
        /// </summary>
        private void AppendLine(string text)
        {
            string current = ResponseBox.Text ?? string.Empty;

            if (current.Length == 0)
            {
                ResponseBox.Text = text;
            }
            else
            {
                ResponseBox.Text = current + Environment.NewLine + text;
            }
        }
    }
}
