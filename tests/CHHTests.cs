/*
 * Tests CHH.Find and the ComStream it returns against help/help.chm, comparing entries byte for
 * byte with the source pages beside it. The tests cover name matching, reading, seeking, refused
 * writes and behaviour after Dispose. Each test opens its own stream through Open.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ValsaTia.Components;
using Xunit;

// The .chm under help/ was compiled with chmcmd from the pages beside it.
public class CHHTests
{
    static ComStream Open(string res)
    {
        // The relative path resolves against the current directory, so help/ must sit beside the
        // running tests.
        return CHH.Find("help/help.chm", res);
    }

    [Fact]
    public void FindOpensANestedEntryWhateverItsCaseAndSlashes()
    {
        // The leading and doubled slashes and the letter case all differ from the on-disk name
        // help/Html/Ünï/Naïve.htm, yet the same bytes must come back.
        using (ComStream stream = Open("//html/ÜNÏ//naïve.HTM"))
        using (MemoryStream copy = new MemoryStream())
        {
            stream.CopyTo(copy);
            Assert.Equal(File.ReadAllBytes("help/Html/Ünï/Naïve.htm"), copy.ToArray());
        }
        // A missing entry is expected to raise ArgumentNullException, not a file-not-found error.
        Assert.Throws<ArgumentNullException>(() => Open("/Html/missing.htm"));
    }

    [Fact]
    public void ReadSeekAndPositionFollowTheEntry()
    {
        byte[] page = File.ReadAllBytes("help/index.htm");
        byte[] buffer = new byte[10];
        using (ComStream stream = Open("/index.htm"))
        {
            Assert.Equal(page.Length, stream.Length);
            // Bytes land at offset 6, so buffer[6..9] holds page bytes 0 to 3 and Position moves
            // to 4.
            Assert.Equal(4, stream.Read(buffer, 6, 4));
            Assert.Equal(page.Take(4), buffer.Skip(6));
            Assert.Equal(4, stream.Position);
            Assert.Equal(page.Length - 3, stream.Seek(-3, SeekOrigin.End));
            // Only 3 bytes remain, so asking for 10 must give a short read of 3.
            Assert.Equal(3, stream.Read(buffer, 0, 10));
            Assert.Equal(page.Skip(page.Length - 3), buffer.Take(3));
            stream.Position = 2;
            // From Position 2, Seek(3, Current) lands at 5, so the next byte read is page[5].
            Assert.Equal(5, stream.Seek(3, SeekOrigin.Current));
            Assert.Equal(1, stream.Read(buffer, 0, 1));
            Assert.Equal(page[5], buffer[0]);
        }
    }

    [Fact]
    public void WritesReachTheReadOnlyStorageAndAreRefused()
    {
        using (ComStream stream = Open("/index.htm"))
        {
            const int STG_E_ACCESSDENIED = unchecked((int)0x80030005);
            // Writes at offsets 0 and 1 and SetLength reach the storage, which answers
            // STG_E_ACCESSDENIED; Flush must not throw.
            Assert.Equal(STG_E_ACCESSDENIED, Assert.Throws<COMException>(() => stream.Write(new byte[4], 0, 2)).ErrorCode);
            Assert.Equal(STG_E_ACCESSDENIED, Assert.Throws<COMException>(() => stream.Write(new byte[4], 1, 2)).ErrorCode);
            Assert.Equal(STG_E_ACCESSDENIED, Assert.Throws<COMException>(() => stream.SetLength(0)).ErrorCode);
            stream.Flush();
        }
    }

    [Fact]
    public void AfterCloseEveryMemberIsRefusedAndCloseDoesNothing()
    {
        ComStream stream = Open("/index.htm");
        stream.Dispose();
        Assert.Throws<ObjectDisposedException>(() => stream.Read(new byte[1], 0, 1));
        Assert.Throws<ObjectDisposedException>(() => stream.Length);
        Assert.Throws<ObjectDisposedException>(() => stream.Seek(0, SeekOrigin.Begin));
        Assert.Throws<ObjectDisposedException>(() => stream.Write(new byte[1], 0, 1));
        Assert.Throws<ObjectDisposedException>(() => stream.SetLength(0));
        Assert.Throws<ObjectDisposedException>(() => stream.Flush());
        // Close after Dispose must not throw, although every other member does.
        stream.Close();
    }
}
