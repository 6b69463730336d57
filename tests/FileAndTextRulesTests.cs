/*
 * Pins down how core helpers clean and bound their input and how they word their output: received
 * file names, the file receiver's refusals, size and ETA text, chat and command text, a bounded
 * duplicate filter, MAC parsing, branding JSON and host inventory. Each test calls a static helper
 * or a small object directly, with no network. The formatting test changes the shared current
 * language and culture and restores both in a finally block. That relies on tests running one at a
 * time.
 */
using System.Globalization;
using CalsaVik.Core;
using CalsaVik.Core.Localization;

namespace CalsaVik.Tests;

public class FileAndTextRulesTests
{
    /// <summary>
    /// A backslash folder path keeps only its last name, spaces and leading dots are stripped, and
    /// a name made only of dots falls back to the fixed default name.
    /// </summary>
    [Theory]
    [InlineData("..\\docs\\a.txt", "a.txt")]
    [InlineData("  ..hidden ", "hidden")]
    [InlineData("...", "file-ricevuto")]
    public void ReceivedNamesLoseFoldersAndLeadingDots(string raw, string safe) =>
        Assert.Equal(safe, FileReceiver.SafeFileName(raw));

    [Fact]
    public async Task ReceiverRefusesOversizeAndKeepsNoPartialFile()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var sent = new List<MsgReader>();
        try
        {
            // The send callback captures every message the receiver emits, so the test can read
            // the FileDone replies in the order they were sent.
            using var receiver = new FileReceiver((bytes, _) => { sent.Add(new MsgReader(bytes)); return Task.CompletedTask; },
                destinationFolder: folder);
            // Transfer 1 announces 9 << 30 = 9,663,676,416 bytes and is expected to be refused as
            // (1, false).
            await receiver.HandleAsync(new MsgReader(new MsgWriter(MsgType.FileStart).Int(1).Str("../big.bin").Long(9L << 30).ToArray()), default);
            await receiver.HandleAsync(new MsgReader(new MsgWriter(MsgType.FileStart).Int(2).Str("../a.txt").Long(3).ToArray()), default);
            // Transfer 2 sends four bytes against a declared three and is expected to fail; the
            // folder must end with a single a.txt holding only transfer 3's bytes, so no part of
            // transfer 2 may remain.
            await receiver.HandleAsync(new MsgReader(new MsgWriter(MsgType.FileChunk).Int(2).Int(4).Raw([1, 2, 3, 4], 0, 4).ToArray()), default);
            await receiver.HandleAsync(new MsgReader(new MsgWriter(MsgType.FileStart).Int(3).Str("a.txt").Long(2).ToArray()), default);
            await receiver.HandleAsync(new MsgReader(new MsgWriter(MsgType.FileChunk).Int(3).Int(2).Raw([7, 8], 0, 2).ToArray()), default);
            await receiver.HandleAsync(new MsgReader(new MsgWriter(MsgType.FileEnd).Int(3).ToArray()), default);

            var done = sent.Where(m => m.Type == MsgType.FileDone).Select(m => (m.Int(), m.Bool())).ToList();
            Assert.Equal([(1, false), (2, false), (3, true)], done);
            Assert.Equal("a.txt", Path.GetFileName(Assert.Single(Directory.GetFiles(folder))));
            Assert.Equal([7, 8], File.ReadAllBytes(Path.Combine(folder, "a.txt")));
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>
    /// Under English and the invariant culture: 1536 bytes is 1.5 KB but prints as "2 KB", while
    /// 1,572,864 = 1.5 × 1024² prints with one decimal. 125 s is 2 min 05 s, and 3900 s is 65 min,
    /// so "1 h 05 min".
    /// </summary>
    [Theory]
    [InlineData(1L, null, "1 byte")]
    [InlineData(1023L, null, "1023 bytes")]
    [InlineData(1536L, null, "2 KB")]
    [InlineData(1_572_864L, null, "1.5 MB")]
    [InlineData(3_221_225_472L, null, "3.0 GB")]
    [InlineData(0L, 0.5, "less than 1 s")]
    [InlineData(0L, 42.0, "42 s")]
    [InlineData(0L, 125.0, "2 min 05 s")]
    [InlineData(0L, 3_900.0, "1 h 05 min")]
    public void SizesAndEtasReadInTheCurrentLanguage(long bytes, double? seconds, string text)
    {
        // Saved first so the finally block restores them even when the assertion fails.
        var (lang, culture) = (CurrentLang.Value, CultureInfo.CurrentCulture);
        try
        {
            CurrentLang.Value = Lang.En;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // A non-null seconds value selects the ETA formatter; otherwise the byte count is
            // formatted.
            Assert.Equal(text, seconds is { } s
                ? TransferProgress.FormatEta(TimeSpan.FromSeconds(s))
                : TransferProgress.FormatSize(bytes));
        }
        finally { (CurrentLang.Value, CultureInfo.CurrentCulture) = (lang, culture); }
    }

    [Fact]
    public void TextRulesCleanCapAndDeduplicate()
    {
        // CRLF and lone CR both become LF, the outer spaces and tab go, and the NUL is dropped.
        Assert.Equal("a\nb\nc", ChatText.Clean(" a\r\nb\rc\u0000\t "));
        Assert.Equal(ChatText.MaxLength, ChatText.Clean(new string('x', ChatText.MaxLength + 5)).Length);
        Assert.Equal("dir\nver", CommandRunner.Normalize("  dir\r\nver\t"));
        Assert.Equal(CommandRunner.MaxLength, CommandRunner.Normalize(new string('x', CommandRunner.MaxLength + 1)).Length);
        Assert.Null(TransferProgress.FormatEta(null));

        // With capacity 2: a is new, a repeats, b is new, c is new and pushes a out, so a counts
        // as new again.
        var seen = new MailSeen(2);
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();
        Assert.Equal([true, false, true, true, true], new[] { a, a, b, c, a }.Select(seen.First));
    }

    /// <summary>
    /// Pairs are case-insensitive; five pairs or a non-hex pair give null.
    /// </summary>
    [Theory]
    [InlineData("00:11:22:aa:BB:cc", "001122AABBCC")]
    [InlineData("00:11:22:aa:bb", null)]
    [InlineData("00:11:22:aa:bb:zz", null)]
    public void MacAddressesParseOnlyAsSixHexPairs(string text, string? hex) =>
        Assert.Equal(hex, WakeOnLan.ParseMac(text) is { } mac ? Convert.ToHexString(mac) : null);

    /// <summary>
    /// Primary, accent and background must all be hex colours; a named colour or broken JSON gives
    /// null.
    /// </summary>
    [Theory]
    [InlineData("""{"company":"Acme","primary":"#112233","accent":"#ABCDEF","background":"#ffffff"}""", true)]
    [InlineData("""{"company":"Acme","primary":"#112233","accent":"red","background":"#ffffff"}""", false)]
    [InlineData("{", false)]
    public void BrandingNeedsThreeHexColours(string json, bool valid) =>
        Assert.Equal(valid, CompanyBranding.Parse(json) is not null);

    [Fact]
    public void InventoryIsCappedOnReading()
    {
        var cards = string.Join(",", Enumerable.Repeat("""{"name":"eth","address":"127.0.0.1","mac":"00"}""", 8));
        // A 200-character name plus BEL is expected cut to 96 characters, processors clamped to
        // 4096, negative memory read as 0, and eight network entries read back as MaxNetworks.
        var inventory = HostInventory.FromJson($$"""{"machine":"{{new string('m', 200)}}\u0007 ","logicalProcessors":99999,"memoryBytes":-5,"networks":[{{cards}}]}""");
        Assert.Equal((96, 4096, 0L, HostInventory.MaxNetworks),
            (inventory!.Machine.Length, inventory.LogicalProcessors, inventory.MemoryBytes, inventory.Networks.Count));
        // A document longer than MaxJson is refused, and so is malformed JSON.
        Assert.Null(HostInventory.FromJson("{" + new string(' ', HostInventory.MaxJson) + "}"));
        Assert.Null(HostInventory.FromJson("[1"));
    }
}
