/*
 * Stores, finds and reads student profile photos. StoreAsync checks the edit permission and that
 * the student is on the session's campus, limits the upload size, then Crop decodes the picture,
 * crops it to 3:4 and writes it as a 450×600 JPEG. The file goes to disk first; one transaction
 * then saves its relative path, queues an outbox upsert and writes an audit entry. PathAsync maps
 * the saved path under Root, and DataUriAsync and ReadAsync both build on it.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using DraraRix.Core.Data;

namespace DraraRix.Core.Students;

/// <summary>
/// Profile photos. The campus server resizes the uploaded file to a fixed
/// 450×600 portrait JPEG, stores it under the data folder and references it from
/// the student row.
///
/// Bitmap work happens through System.Drawing.Common on Windows (where the campus
/// server runs).
/// </summary>
public sealed class StudentPhotos(CampusSession db)
{
    public const int MaxBytes = 5 * 1024 * 1024;  // 5 MB upload guard

    /// <summary>Folder under the campus data directory.</summary>
    public static string Root { get; set; } = Storage.Campus.Current.PhotosRoot;

    public async Task<string> StoreAsync(Guid studentId, byte[] content)
    {
        await new Access.Authorizer(db).RequireAsync("students.edit");

        var target = await db.ScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM students WHERE id = @id AND campus_id = @c)",
            new { id = studentId, c = db.Campus });
        if (!target)
            throw new DomainError("student_not_found", "That student is not on this campus.", 404);

        // The size check applies to the raw upload bytes, before anything is decoded.
        if (content.Length > MaxBytes)
            throw new DomainError("photo_too_large", "The photo is larger than 5 MB. Please choose a smaller picture.", 422);

        var jpeg = Crop(content) ?? throw new DomainError("photo_unreadable", "That file is not a JPEG, PNG or WebP picture.", 422);

        // The path uses forward slashes and is stored as-is in the row. It is keyed by tenant and
        // student id, so a new upload overwrites that student's earlier file.
        var rel = $"photos/{db.Tenant}/{studentId}.jpg";
        var abs = Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(abs)!);
        // The file is written before the transaction starts, so the transaction covers only the
        // database steps.
        await File.WriteAllBytesAsync(abs, jpeg);

        await db.InTransactionAsync(async () =>
        {
            await db.ExecuteAsync("UPDATE students SET photo_path = @p, updated_at = now() WHERE id = @id",
                new { p = rel, id = studentId });
            await new Sync.Outbox(db).UpsertAsync("students", studentId);
            await new Audit(db).RecordAsync("student.photo_updated", "student", studentId, null, new { bytes = jpeg.Length });
        });
        return rel;
    }

    /// <summary>Original (processed) file path, or null when no photo was uploaded.</summary>
    public async Task<string?> PathAsync(Guid studentId)
    {
        var rel = await db.ScalarAsync<string?>("SELECT photo_path FROM students WHERE id = @id", new { id = studentId });
        // An empty or missing path, or one containing "..", is treated as no photo.
        if (string.IsNullOrEmpty(rel) || rel.Contains("..", StringComparison.Ordinal)) return null;
        var abs = Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar));
        // This also returns null when the row points to a file that no longer exists on disk.
        return File.Exists(abs) ? abs : null;
    }

    /// <summary>Data-URL for inline preview in a browser, or null when there is no photo.</summary>
    public async Task<string?> DataUriAsync(Guid studentId)
    {
        var path = await PathAsync(studentId);
        if (path is null) return null;
        var bytes = await File.ReadAllBytesAsync(path);
        return "data:image/jpeg;base64," + Convert.ToBase64String(bytes);
    }

    /// <summary>Original (processed) JPEG bytes; null when there is no photo.</summary>
    public async Task<byte[]?> ReadAsync(Guid studentId)
    {
        await new Access.Authorizer(db).RequireAsync("students.view");
        var ok = await db.ScalarAsync<bool>(
            "SELECT EXISTS (SELECT 1 FROM students WHERE id = @id AND campus_id = @c)",
            new { id = studentId, c = db.Campus });
        // An unknown student throws here, while a known student without a photo returns null
        // below.
        if (!ok) throw DomainError.NotFound("That student is not on this campus.");
        var path = await PathAsync(studentId);
        return path is null ? null : await File.ReadAllBytesAsync(path);
    }

    // ---- processing ----------------------------------------------------------

    private static byte[]? Crop(byte[] content)
    {
        // GDI+ is only available on the Windows campus server.
        if (!OperatingSystem.IsWindowsVersionAtLeast(6, 1)) throw new DomainError("photo_unsupported",
            "Photos can only be processed on the Windows campus server.", 422);

        Image src;
        try
        {
            src = Image.FromStream(new MemoryStream(content));
        }
        catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException or ExternalException)
        {
            // Decoder failures return null, and StoreAsync turns that null into the
            // photo_unreadable error.
            return null;
        }
        using (src)
        {
            var w = src.Width; var h = src.Height;
            var aspect = 3.0 / 4.0;          // target 450 / 600
            // These lines find the widest 3:4 window that fits the image. For 1200×900, cw =
            // min(1200, 675) = 675 and ch = 900. For 600×1000, cw = min(600, 750) = 600 and ch =
            // 800.
            int cw = Math.Min(w, (int)Math.Round(h * aspect, MidpointRounding.AwayFromZero));
            int ch = (int)Math.Round(cw / aspect, MidpointRounding.AwayFromZero);

            using var dst = new Bitmap(450, 600);
            using (var g = Graphics.FromImage(dst))
            {
                g.Clear(System.Drawing.Color.White);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                // The window is centred horizontally. Vertically it skips one third of the extra
                // height, so it keeps the upper part: for 600×1000 it takes rows 66 to 865.
                g.DrawImage(src, new Rectangle(0, 0, 450, 600),
                    new Rectangle((w - cw) / 2, (int)Math.Max(0, (h - ch) / 3.0), cw, ch), GraphicsUnit.Pixel);
            }

            ImageCodecInfo? jpeg = null;
            // This picks the installed JPEG encoder from the GDI+ encoder list.
            foreach (var enc in ImageCodecInfo.GetImageEncoders())
                if (enc.FormatID == ImageFormat.Jpeg.Guid) jpeg = enc;

            using var enc2 = new EncoderParameters(1);
            // The output is saved at JPEG quality 86.
            enc2.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 86L);
            using var outms = new MemoryStream();
            dst.Save(outms, jpeg!, enc2);
            return outms.ToArray();
        }
    }
}
