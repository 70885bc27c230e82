/*
 * Tests for the AlteRel helpers: logging, lenient parsing, hex and checksum utilities, file moves,
 * MariaDB reads, SQL string builders, password hashing, the Telneno framing engine, sequence
 * numbers, a cookie-keeping web client and DataRow/model extensions. Most call a helper with fixed
 * input and compare against a literal; the Telneno test plays the remote peer itself, while the
 * MariaDB and web-client tests start local servers.
 */
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Net;
using System.Text;
using AlteRel;
using AlteRel.Telneno;
using TelnenoUtils = AlteRel.Telneno.TelnenoUtils;
using TestSupport;
using Xunit;

public class AlteRelTests
{
    [Fact]
    public async Task LogMsg_WritesToTheRotatingLogWithVersionAndException()
    {
        string dir = Directory.CreateTempSubdirectory("logs").FullName;
        string file = Path.Combine(dir, "unit.log");
        // The entry lands in unit_0.log, not unit.log, and may appear later, so the loop polls
        // every 50 ms for up to 100 tries, about five seconds.
        Utils.LogMsg("hello", file, new InvalidOperationException("boom"), 0, null, true, true, LogLevel.ERROR, "1.2.3");
        Utils.LogMsg("not written", null);
        string path = Path.Combine(dir, "unit_0.log");
        string text = "";
        for (int i = 0; i < 100 && !text.Contains("Exception -> boom"); i++)
        {
            await Task.Delay(50);
            if (File.Exists(path)) text = File.ReadAllText(path);
        }
        Assert.Contains("[1.2.3] ERROR hello", text);
        Assert.Contains("Exception -> boom", text);
    }

    [Fact]
    public void Parsing_IsLenientAndInvariant()
    {
        Assert.Equal(42, Utils.ParseInt(" 42 "));
        Assert.Equal(0, Utils.ParseInt("4x"));
        Assert.Equal(0, Utils.ParseInt(null));
        Assert.Equal(1.5m, Utils.ParseDecimal("1.5"));
        Assert.Equal(0m, Utils.ParseDecimal("abc"));
        Assert.True(Utils.ParseBoolean("1"));
        Assert.True(Utils.ParseBoolean("True"));
        Assert.False(Utils.ParseBoolean("0"));
        Assert.Null(Utils.ParseDateTime(DBNull.Value));
        Assert.Equal(new DateTime(2024, 5, 6), Utils.ParseDateTime("2024-05-06"));
        // Runs of spaces give no empty initials: "john  doe" yields JD.
        Assert.Equal("JD", Utils.GetInitials("john  doe"));
    }

    [Fact]
    public void HexHelpers_RoundTripAndDecodeConsoleValues()
    {
        // 0x42C80000 is the IEEE-754 single for 100.0; a NaN bit pattern decodes to 0.
        Assert.Equal(100m, Utils.Hex32toDec("42C80000"));
        Assert.Equal(0m, Utils.Hex32toDec("7FC00000")); // NaN
        Assert.Equal(255, Utils.HexStringToInt("FF"));
        // Each hex digit becomes four bits, so four digits give sixteen: 0x0005 ends in 0101.
        Assert.Equal("0000000000000101", Utils.HexStringToBinaryString("0005"));
        Assert.Equal("414203", Utils.CharStringToHexString("AB\u0003"));
        Assert.Equal("AB\u0003", Utils.HexStringToCharString("414203"));
        Assert.Equal(new byte[] { 0x0A, 0xFF }, Utils.ConvertHexStringToByteArray("0AFF"));
        Assert.Equal("0AFF", Utils.ByteArrayToHexString(new byte[] { 0x0A, 0xFF }));
        // MD5 of "abc" is the standard test vector, here in upper-case hex.
        Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Utils.MD5("abc"));
        Assert.Equal("<a>\r\n  <b />\r\n</a>".Replace("\r\n", Environment.NewLine), Utils.FormatXml("<a><b/></a>"));
        Assert.Equal("not xml", Utils.FormatXml("not xml"));
    }

    [Fact]
    public void CheckBytes_MatchThePosProtocols()
    {
        // PAM/PIB: XOR over text and ETX; PCC: negated byte sum, low seven bits, over STX..ETX.
        Assert.Equal((byte)('A' ^ 'B' ^ 0x03), Utils.calculateLRC(Encoding.ASCII.GetBytes("AB\u0003")));
        // For STX K ETX the sum is 0x02+0x4B+0x03 = 0x50 (80); 256 − 80 = 176 (0xB0), and masking
        // to seven bits gives 0x30.
        Assert.Equal((byte)((256 - (0x02 + 'K' + 0x03)) & 0x7F), Utils.calculateCheckDigit(Encoding.ASCII.GetBytes("\u0002K\u0003")));
        // STX and ETX become bracketed hex with their names, while DEL comes out as 0x7F.
        Assert.Equal("[02](STX)AB[03](ETX)0x7F", Utils.ExtractControlChars("\u0002AB\u0003\u007F"));
    }

    [Fact]
    public void FileHelpers_MoveAllButExcludedAndHashAndDelete()
    {
        string root = Directory.CreateTempSubdirectory("files").FullName;
        string src = Path.Combine(root, "src"), dst = Path.Combine(root, "dst");
        Directory.CreateDirectory(Path.Combine(src, "keep"));
        Directory.CreateDirectory(Path.Combine(src, "sub"));
        File.WriteAllText(Path.Combine(src, "a.txt"), "abc");
        File.WriteAllText(Path.Combine(src, "sub", "new.txt"), "new");
        Directory.CreateDirectory(Path.Combine(dst, "sub"));
        File.WriteAllText(Path.Combine(dst, "sub", "old.txt"), "old");
        // The keep folder is passed as excluded, so it stays in src; src/sub is merged into the
        // existing dst/sub, keeping old.txt, and then removed from src.
        Assert.True(Utils.MoveDirContents(src, dst, null, Path.Combine(src, "keep")));
        Assert.True(File.Exists(Path.Combine(dst, "sub", "new.txt")) && File.Exists(Path.Combine(dst, "sub", "old.txt")));
        Assert.False(Directory.Exists(Path.Combine(src, "sub")));
        Assert.True(File.Exists(Path.Combine(dst, "a.txt")));
        Assert.True(Directory.Exists(Path.Combine(dst, "sub")));
        Assert.True(Directory.Exists(Path.Combine(src, "keep")));
        Assert.False(Directory.Exists(Path.Combine(dst, "keep")));
        // SHA-256 of "abc" is the standard test vector, in lower-case hex, unlike the MD5 helper.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Utils.FileCheckSumSHA2(Path.Combine(dst, "a.txt")));
        Assert.False(Utils.MoveDirContents(Path.Combine(root, "missing"), dst, null));
        Assert.True(Utils.DeleteDirectory(root, null));
        Assert.False(Directory.Exists(root));
    }

    [Fact]
    public async Task DataAccess_ReadsRowsFromMariaDb()
    {
        using var db = new MariaDbServer();
        db.Sql("create database t; create table t.v(id int, name varchar(10)); insert into t.v values (1,'one'),(2,'two');");
        DataTable table = await DataAccess.FillDataTable("select id, name from t.v order by id", db.ConnectionString + "Database=t;", DBTypes.MySQL);
        Assert.Equal(2, table.Rows.Count);
        Assert.Equal("two", table.Rows[1]["name"]);
        // A query on a missing table must throw rather than return an empty table.
        await Assert.ThrowsAnyAsync<Exception>(() => DataAccess.FillDataTable("select * from t.nothere", db.ConnectionString, DBTypes.MySQL));
    }

    [Fact]
    public void SqlBuilders_IgnoreExactNamesAndConvertToValues()
    {
        var table = new DataTable();
        table.Columns.Add("id", typeof(int));
        table.Columns.Add("userid", typeof(int));
        table.Columns.Add("name", typeof(string));
        DataRow row = table.NewRow();
        row["id"] = 7; row["userid"] = 9; row["name"] = "x";
        // userid is excluded by exact name even though it contains "id", so id and name remain;
        // the update writes bare column names while the insert backquotes them.
        Assert.Equal("update `u` set id=7,name='x' where id=7", DataUtils.BuildUpdateQuery(row, "u", new List<string> { "userid" }, "id=7"));
        string insert = DataUtils.BuildInsertQuery(row, "u", new List<string> { "userid" });
        Assert.Equal("insert into `u` set `id`=7,`name`='x'", insert);
        // The SET form is rewritten into a column list and a VALUES list ending in a semicolon.
        Assert.Equal("INSERT INTO `u` (`id`, `name`) VALUES (7, 'x');", DataUtils.ConvertInsertSetToValues(insert));
        Assert.Equal("insert into `settings` set `id`=7,`name`='x' ON DUPLICATE KEY UPDATE `id`=7,`name`='x'",
            DataUtils.AddOnDuplicateKey(DataUtils.BuildInsertQuery(row, "settings", new List<string> { "userid" })));
    }

    [Fact]
    public void SqlBuilders_StoreNullPasswordsAndWriteValuesInvariantly()
    {
        var table = new DataTable();
        table.Columns.Add("pw", typeof(string));
        table.Columns.Add("ppu", typeof(decimal));
        table.Columns.Add("at", typeof(DateTime));
        DataRow row = table.Rows.Add(DBNull.Value, 1.5m, new DateTime(2024, 5, 6, 12, 30, 0));
        var passwords = new List<string> { "pw" };
        CultureInfo saved = CultureInfo.CurrentCulture;
        try
        {
            // de-DE uses a comma decimal separator and th-TH a Buddhist-era calendar, so 1.5 and
            // 2024 come out right only if the builders format invariantly.
            foreach (string culture in new[] { "de-DE", "th-TH" })
            {
                CultureInfo.CurrentCulture = new CultureInfo(culture);
                // A DBNull in a column listed as a password is written as SQL null.
                Assert.Equal("insert into `p` set `pw`=null,`ppu`=1.5,`at`='2024-05-06 12:30:00'", DataUtils.BuildInsertQuery(row, "p", null, passwords));
                Assert.Equal("update `p` set pw=null,ppu=1.5,at='2024-05-06 12:30:00' where id=1", DataUtils.BuildUpdateQuery(row, "p", null, "id=1", passwords));
            }
        }
        finally
        {
            // CurrentCulture belongs to the thread, so it is restored for the tests that run
            // after.
            CultureInfo.CurrentCulture = saved;
        }
    }

    [Fact]
    public void Passwords_HashVerifyAndPolicy()
    {
        string hash = PasswordHasher.HashPassword("S3cret!pw");
        Assert.StartsWith("PBKDF2V1$SHA512$", hash);
        // A fresh hash needs no rehash, and a malformed stored value verifies false instead of
        // throwing.
        Assert.True(PasswordHasher.VerifyPassword("S3cret!pw", hash, out bool rehash));
        Assert.False(rehash);
        Assert.False(PasswordHasher.VerifyPassword("wrong", hash));
        Assert.False(PasswordHasher.VerifyPassword("S3cret!pw", "garbage"));
        Assert.True(PasswordPolicy.IsValid("Abcdefg!", out _));
        // Lowercase-only input fails, and the error text names the missing uppercase letter.
        Assert.False(PasswordPolicy.IsValid("abcdefg!", out string error));
        Assert.Contains("uppercase", error);
    }

    /// <summary>
    /// The modes differ in what the peer strips: 0x06 is plain, 0x26 is a 16-byte seed then bytes
    /// encrypted one by one, and 0x16 adds an AA AA marker, a plain total and an encrypted two-byte
    /// length before the data.
    /// </summary>
    [Theory]
    [InlineData((byte)0x06)]
    [InlineData((byte)0x16)]
    [InlineData((byte)0x26)]
    public void TelnenoEngine_FramesAndReadsBackAgainstACipherPeer(byte mode)
    {
        var engine = new TelnenoProtocolEngine();
        engine.PrimeMode(mode);
        byte[] payload = { 0x00, 0x10, 0xFF, 0x41 };
        byte[] wire = engine.BuildTxFrame(payload);

        // The peer: unescape, take the seed, decrypt with the same key.
        var raw = new List<byte>();
        bool flag = false;
        // TryUnescape yields a byte only when it completes one, with flag keeping the escape state
        // across calls.
        foreach (byte b in wire) if (TelnenoUtils.TryUnescape(b, ref flag, out byte v)) raw.Add(v);
        var peer = new TelnenoCipher();
        // The peer uses LegacyRijndaelKey16 and the frame's first 16 bytes as seed; the decrypted
        // body matches the payload only if the engine encrypted the same way.
        peer.Initialize(TelnenoCryptoConstants.LegacyRijndaelKey16);
        byte[] body = raw.ToArray();
        if (mode != 0x06)
        {
            peer.Seed(body.Take(16).ToArray());
            body = body.Skip(16).ToArray();
            if (mode == 0x16) body = body.Skip(4).ToArray(); // AA AA and the plain total
            body = body.Select(peer.DecryptByte).ToArray();
            if (mode == 0x16) body = body.Skip(2).ToArray(); // the encrypted data length
        }
        Assert.Equal(payload, body);

        // And back: the peer's reply reaches the engine's host side unchanged.
        var received = new List<byte>();
        engine.OnPlainByte += received.Add;
        var frames = new List<byte[]>();
        engine.OnFrame += frames.Add;
        byte[] reply = { 0x02, 0x10, 0x03 };
        // In the framed mode an empty frame goes ahead of the reply.
        byte[] replyBody = mode == 0x06 ? reply : mode == 0x26 ? reply.Select(peer.EncryptByte).ToArray()
            : new byte[] { 0xAA, 0xAA, 0x00, 0x02 }.Concat(new byte[] { 0x00, 0x00 }.Select(peer.EncryptByte))
                .Concat(new byte[] { 0xAA, 0xAA, 0x00, 0x05 }).Concat(new byte[] { 0x00, 0x03 }.Concat(reply).Select(peer.EncryptByte)).ToArray();
        foreach (byte b in TelnenoUtils.Escape(replyBody)) engine.FeedByte(b);
        Assert.Equal(reply, received);
        if (mode != 0x16) return;
        // In the framed mode OnFrame fires twice, first for the empty frame, then for the reply.
        Assert.Equal(new[] { Array.Empty<byte>(), reply }, frames);

        // The old frame reader reads the same bytes to the same reply.
        var reader = new TelnenoOldFrameReader();
        var readerCipher = new TelnenoCipher();
        readerCipher.Initialize(TelnenoCryptoConstants.LegacyRijndaelKey16);
        // The old reader gets its own cipher from the same key and seed, and takes replyBody
        // before escaping.
        readerCipher.Seed(raw.Take(16).ToArray());
        var read = new List<byte>();
        foreach (byte b in replyBody) if (reader.TryConsume(b, readerCipher, out byte p)) read.Add(p);
        Assert.Equal(reply, read);
    }

    [Fact]
    public void SeqNumber_WrapsFromMaxToMin()
    {
        var seq = new SeqNumber(1, 3);
        // With the range 1..3, the fourth Increase wraps past 3 back to 1.
        Assert.Equal(new[] { 1, 2, 3, 1 }, new[] { seq.Increase(), seq.Increase(), seq.Increase(), seq.Increase() });
    }

    [Fact]
    public async Task CookieAwareWebClient_SendsCookiesAndHeadersOnEveryRequest()
    {
        // A listener on port 0 borrows a free port and then stops so HttpListener can bind it.
        int port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0) is var l && Start(l) ? ((IPEndPoint)l.LocalEndpoint).Port : 0;
        l.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        _ = Task.Run(async () =>
        {
            // The server answers two requests, echoing the method, the session cookie it saw, the
            // user agent and the content type, and sets session=abc each time.
            for (int i = 0; i < 2; i++)
            {
                var ctx = await server.GetContextAsync();
                string seen = ctx.Request.Cookies["session"]?.Value ?? "none";
                ctx.Response.AppendCookie(new Cookie("session", "abc", "/"));
                byte[] body = Encoding.UTF8.GetBytes($"{ctx.Request.HttpMethod}:{seen}:{ctx.Request.UserAgent}:{ctx.Request.ContentType}");
                ctx.Response.OutputStream.Write(body);
                ctx.Response.Close();
            }
        });
        using var client = new CookieAwareWebClient(5000);
        client.Headers["User-Agent"] = "station-7";
        client.Headers["Content-Type"] = "application/x-www-form-urlencoded";
        // The GET carries no cookie and reports no content type although one was set; the POST
        // returns the cookie from the first response and both headers, so they persist across
        // requests.
        Assert.Equal("GET:none:station-7:", client.DownloadString($"http://127.0.0.1:{port}/"));
        Assert.Equal("POST:abc:station-7:application/x-www-form-urlencoded", await client.UploadStringAsync($"http://127.0.0.1:{port}/", "x=1"));
    }

    private static bool Start(System.Net.Sockets.TcpListener l) { l.Start(); return true; }

    private enum Fuel { [Description("Unleaded 95")] U95, Diesel }

    private class Price { public int Id { get; set; } public string Name { get; set; } public decimal? Ppu { get; set; } }

    [Fact]
    public void Extensions_ModelRowRoundTripAndEnumDescription()
    {
        DataRow row = new Price { Id = 3, Name = "n", Ppu = null }.ToDataRow();
        // A null nullable property becomes DBNull in the row and null again on the way back.
        Assert.Equal(DBNull.Value, row["Ppu"]);
        Price back = row.ToModel<Price>();
        Assert.Equal(3, back.Id);
        Assert.Equal("n", back.Name);
        Assert.Null(back.Ppu);
        // DisplayName gives the Description attribute when present and otherwise the member name.
        Assert.Equal("Unleaded 95", Fuel.U95.DisplayName());
        Assert.Equal("Diesel", Fuel.Diesel.DisplayName());
    }
}
