/*
 * Polls a printed PDF until two successive reads return the same byte count and the %%EOF marker
 * appears near the end, then returns the bytes. LoadAsync drives the loop and uses ReadSharedAsync
 * to take each snapshot. HasPdfHeader and HasEofMarker judge each snapshot, and Validate rejects
 * content that is not a PDF. Every failure surfaces as a ReceiptExtractionException carrying a
 * code such as PDF_NOT_FOUND, PDF_TOO_LARGE, PDF_INVALID or PDF_UNREADABLE.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WeldeNor.Core;

/// <summary>
/// Lukee tulostuksessa syntyneen PDF-tiedoston muistiin vasta, kun sen tuottaja on
/// kirjoittanut sen valmiiksi.
/// <list type="bullet">
///   <item><description>Yli 24 Mt:n tiedosto hylätään <b>ennen</b> sisällön lukemista muistiin.</description></item>
///   <item><description>Tiedosto luetaan jaetulla kahvalla (luku, kirjoitus ja poisto sallittu muille),
///     kopioidaan muistiin ja kahva suljetaan.</description></item>
///   <item><description>Kun tavumäärä pysyy samana kahdella peräkkäisellä kierroksella ja tiedoston
///     lopussa on <c>%%EOF</c>, odotus päättyy; muuten tiedostoa pollataan aikakattoon asti
///     (oletuksena 3 s, 150 ms välein).</description></item>
/// </list>
/// </summary>
internal static class ReceiptPdfLoader
{
    /// <summary>
    /// This is 25,165,824 bytes, and a file of exactly this size is accepted because both checks
    /// use a strict greater-than.
    /// </summary>
    internal const long MaxPdfBytes = 24L * 1024 * 1024;

    internal static async Task<byte[]> LoadAsync(
        string pdfPath, string provider, CancellationToken cancellationToken,
        TimeSpan? maxWait = null, TimeSpan? pollInterval = null)
    {
        if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath))
            throw new ReceiptExtractionException(
                "PDF_NOT_FOUND", "PDF-tiedostoa ei löytynyt: " + pdfPath, provider,
                null, false, null, null, new FileNotFoundException("PDF file not found.", pdfPath));

        // The deadline is fixed once before the loop, so the time each read takes counts against
        // the wait.
        var deadline = DateTime.UtcNow + (maxWait ?? TimeSpan.FromSeconds(3));
        var interval = pollInterval ?? TimeSpan.FromMilliseconds(150);
        byte[]? previous = null;
        var stable = false;
        Exception? lastIoError = null;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            byte[]? current = null;
            try
            {
                var info = new FileInfo(pdfPath);
                // The size comes from file metadata, so an oversized file is rejected before it is
                // opened or copied.
                if (info.Length > MaxPdfBytes) throw TooLarge(info.Length, provider);

                current = await ReadSharedAsync(pdfPath, cancellationToken).ConfigureAwait(false);
                lastIoError = null;
            }
            catch (ReceiptExtractionException) { throw; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The loop keeps polling after sharing or permission errors, and this value only
                // shapes the final message; a later successful read clears it.
                lastIoError = ex;
            }

            if (current is not null)
            {
                // The file may grow between the metadata check and the copy, so the bytes actually
                // read are checked again.
                if (current.Length > MaxPdfBytes) throw TooLarge(current.Length, provider);
                // Only lengths are compared, not contents, and an empty read never counts: reads
                // of 1000 then 1000 bytes are stable, but 0 then 0 are not.
                stable = current.Length > 0
                    && previous is not null
                    && previous.Length == current.Length;
                if (stable)
                {
                    // Tavumäärä pysyi samana kahdella kierroksella: valmis PDF (%%EOF lopussa)
                    // palautetaan; jos PDF-otsake puuttuu, tiedosto hylätään heti.
                    if (HasEofMarker(current)
                        || !HasPdfHeader(current))
                        return Validate(current, pdfPath, provider);
                    // Epätäydellinen puolivalmis: jatketaan pollausta.
                }

                // The snapshot is kept even when the size is stable but the PDF is unfinished, so
                // the next read compares against it.
                previous = current;
            }

            // The deadline is tested only after a read attempt, so at least one read always
            // happens; the defaults give roughly twenty polls.
            if (DateTime.UtcNow >= deadline) break;
            await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
            current = null;
        }

        if (previous is not null && previous.Length > 0)
        {
            // Here stable means the last successful read matched its predecessor and had a header
            // but no %%EOF, and those bytes are still returned at the deadline.
            if (stable)
                return Validate(previous, pdfPath, provider);

            throw new ReceiptExtractionException(
                "PDF_UNREADABLE",
                "PDF-tiedoston kirjoittaminen on vielä kesken. Yritä hetken kuluttua uudelleen.", provider,
                null, true, null, null, null);
        }

        // This is reached when no read succeeded or the last successful read was empty; the bool
        // argument is true only when an I/O error caused the failure.
        throw new ReceiptExtractionException(
            "PDF_UNREADABLE",
            lastIoError is not null
                ? "PDF-tiedostoa ei voitu lukea, koska se on toisen ohjelman käytössä tai siihen ei ole lukuoikeutta. Yritä hetken kuluttua uudelleen. (" + lastIoError.Message + ")"
                : "PDF-tiedosto on tyhjä. Tulosta kuitti uudelleen.", provider,
            null, lastIoError is not null, null, null, lastIoError);
    }

    /// <summary>Lukee tiedoston muistiin jaetulla kahvalla ja sulkee kahvan.</summary>
    private static async Task<byte[]> ReadSharedAsync(string path, CancellationToken cancellationToken)
    {
        // Sharing read, write and delete lets the producer keep writing to or remove the file
        // while this snapshot is taken.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 81920, useAsync: true);
        // The buffer is preallocated to the current length, capped at MaxPdfBytes + 1 so the int
        // cast cannot overflow; any larger content is still copied and then rejected by the
        // caller.
        using var buffer = new MemoryStream(stream.CanSeek ? (int)Math.Min(stream.Length, MaxPdfBytes + 1) : 0);
        await stream.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
        return buffer.ToArray();
    }

    private static byte[] Validate(byte[] bytes, string path, string provider)
    {
        if (!HasPdfHeader(bytes))
            throw new ReceiptExtractionException(
                "PDF_INVALID",
                "Tiedosto " + Path.GetFileName(path) + " ei ole PDF-tiedosto tai se on vioittunut. Tulosta kuitti uudelleen.",
                provider, null, false, null, null, null);
        return bytes;
    }

    internal static bool HasPdfHeader(ReadOnlySpan<byte> bytes)
    {
        // Only the first 1024 bytes are searched, so up to 1019 leading bytes before %PDF- are
        // tolerated.
        var start = bytes.Slice(0, Math.Min(bytes.Length, 1024));
        return start.IndexOf((ReadOnlySpan<byte>)PdfMagic) >= 0;
    }
    internal static bool HasEofMarker(ReadOnlySpan<byte> bytes)
    {
        // The search covers the last 2048 bytes, which allows trailing data after the marker; a
        // 5000-byte file is scanned from offset 2952, and a shorter file is scanned whole.
        var tail = bytes.Slice(Math.Max(0, bytes.Length - 2048));
        return tail.IndexOf((ReadOnlySpan<byte>)EofMarker) >= 0;
    }

    /// <summary>
    /// The size is shown in megabytes with one decimal in the current culture, so 26,214,400 bytes
    /// gives 25.0; the limit uses integer division and shows 24.
    /// </summary>
    private static ReceiptExtractionException TooLarge(long length, string provider) =>
        new("PDF_TOO_LARGE",
            "PDF-tiedosto on liian suuri (" + (length / (1024 * 1024.0)).ToString("0.0") + " Mt). Suurin sallittu koko on " + (MaxPdfBytes / (1024 * 1024)) + " Mt. "
            + "Tulosta kuitti pienemmällä tarkkuudella tai vain tarvittavat sivut.", provider,
            null, false, null, null, null);

    private static readonly byte[] PdfMagic = Encoding.ASCII.GetBytes("%PDF-");
    private static readonly byte[] EofMarker = Encoding.ASCII.GetBytes("%%EOF");
}
