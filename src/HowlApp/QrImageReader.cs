/*
 * Decodes exactly one QR code from an image file or an in-memory bitmap, and turns every failure
 * into a QrImportException carrying one of four localized keys. ReadFile caps the file size,
 * accepts only single-frame PNG, JPEG or BMP, and hands the frame to ReadBitmap. ReadBitmap caps
 * the dimensions before copying any pixels, flattens transparency onto white, and decodes both the
 * normal and the inverted luminance. QrImportChecks builds test images in memory and on disk, runs
 * them through the reader and the import pipeline, and writes a JSON report whose failure count it
 * returns.
 */
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Howl.Core;

namespace HowlApp;

internal sealed class QrImportException(string key) : Exception(Loc.T(key))
{
}

internal static class QrImageReader
{
    /// <summary>
    /// Upper bounds on untrusted images: 20 MiB on disk, 16 million pixels and 8192 pixels on
    /// either side.
    /// </summary>
    internal const long MaxFileBytes = 20L * 1024 * 1024;
    internal const long MaxPixels = 16_000_000;
    internal const int MaxDimension = 8192;

    /// <summary>
    /// Rejects zero or negative sizes as well as oversized ones. The product is computed in long so
    /// that it cannot overflow. For example, 8192 × 2049 = 16,785,408 passes both side limits but
    /// exceeds MaxPixels.
    /// </summary>
    internal static void CheckDimensions(int width, int height)
    {
        if (width <= 0 || height <= 0
            || width > MaxDimension || height > MaxDimension
            || (long)width * height > MaxPixels)
            throw new QrImportException("qr_too_large");
    }

    public static string ReadFile(string path)
    {
        try
        {
            using FileStream input = new(path, FileMode.Open,
                FileAccess.Read, FileShare.Read);
            // The length is checked before any decoding, so an oversized file is refused without
            // being parsed.
            if (input.Length > MaxFileBytes)
                throw new QrImportException("qr_too_large");
            BitmapDecoder decoder = BitmapDecoder.Create(input,
                BitmapCreateOptions.DelayCreation,
                BitmapCacheOption.Default);
            // A GIF or any other format, or a multi-frame image, is refused even if it holds a
            // readable code.
            if (decoder is not (PngBitmapDecoder or JpegBitmapDecoder or BmpBitmapDecoder)
                || decoder.Frames.Count != 1)
                throw new QrImportException("qr_image_invalid");
            return ReadBitmap(decoder.Frames[0]);
        }
        catch (QrImportException)
        {
            throw;
        }
        catch
        {
            throw new QrImportException("qr_image_invalid");
        }
    }

    public static string ReadBitmap(BitmapSource source)
    {
        try
        {
            // The size check runs on the reported metadata before the pixels are converted or
            // copied.
            CheckDimensions(source.PixelWidth, source.PixelHeight);
            FormatConvertedBitmap converted = new(source,
                PixelFormats.Bgra32, null, 0);
            // Checked arithmetic turns an overflow into an exception, which the catch-all maps to
            // qr_image_invalid.
            int stride = checked(converted.PixelWidth * 4);
            byte[] pixels = new byte[checked(stride * converted.PixelHeight)];
            converted.CopyPixels(pixels, stride, 0);
            // Composites each pixel over white: channel = (c·a + 255·(255−a) + 127) / 255. With a
            // = 0 the result is 255 (white). With a = 255 the result is (255c + 127) / 255 = c,
            // unchanged. A code drawn on a transparent background therefore reads as dark on
            // white.
            for (int index = 0; index < pixels.Length; index += 4)
            {
                byte alpha = pixels[index + 3];
                for (int channel = 0; channel < 3; channel++)
                    pixels[index + channel] = (byte)((
                        pixels[index + channel] * alpha + 255 * (255 - alpha)
                        + 127) / 255);
                pixels[index + 3] = 255;
            }
            BarcodeReaderGeneric reader = new()
            {
                AutoRotate = true,
                Options = new DecodingOptions
                {
                    PossibleFormats = [BarcodeFormat.QR_CODE],
                    TryHarder = true
                }
            };
            RGBLuminanceSource luminance = new(pixels,
                converted.PixelWidth, converted.PixelHeight,
                RGBLuminanceSource.BitmapFormat.BGRA32);
            // Decoding the inverted image as well finds light-on-dark codes. Trimming and ordinal
            // Distinct mean the same text found twice, or found in both polarities, counts as one
            // candidate.
            string[] candidates = (reader.DecodeMultiple(luminance) ?? [])
                .Concat(reader.DecodeMultiple(luminance.invert()) ?? [])
                .Select(result => result.Text?.Trim())
                .Where(text => !string.IsNullOrEmpty(text))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // Only a single distinct text is returned. Several different codes are refused rather
            // than one being picked.
            return candidates.Length switch
            {
                0 => throw new QrImportException("qr_not_found"),
                1 => candidates[0],
                _ => throw new QrImportException("qr_multiple")
            };
        }
        catch (QrImportException)
        {
            throw;
        }
        catch
        {
            throw new QrImportException("qr_image_invalid");
        }
    }
}

internal static class QrImportChecks
{
    /// <summary>
    /// The token is embedded in test inputs and paths, so every failure check can confirm that the
    /// error message never contains it.
    /// </summary>
    internal const string Token = "fictional-qr-import-token";
    internal const string Link = "howl://import-remote-profile?url="
        + "https%3A%2F%2Fprofiles.example%2Fsub.html%3Ft%3D"
        + Token + "%26format%3Dsingbox%23Howl";
    internal const string Vless = "vless://00000000-0000-4000-8000-000000000001"
        + "@192.0.2.1:443?security=tls&sni=example.test#Test";
    internal const string Raw = "{\"outbounds\":[{\"type\":\"direct\","
        + "\"tag\":\"direct\"}],\"route\":{\"final\":\"direct\"}}";

    /// <summary>
    /// Draws text as a frozen Bgra32 QR bitmap. The inverted flag swaps dark and light modules. The
    /// transparent flag gives light modules zero alpha while dark ones stay opaque.
    /// </summary>
    internal static BitmapSource Image(string text, bool transparent = false,
        bool inverted = false)
    {
        BarcodeWriterGeneric writer = new()
        {
            Format = BarcodeFormat.QR_CODE,
            Options = new QrCodeEncodingOptions
            {
                Width = 360,
                Height = 360,
                Margin = 4,
                CharacterSet = "UTF-8"
            }
        };
        BitMatrix matrix = writer.Encode(text);
        byte[] pixels = new byte[matrix.Width * matrix.Height * 4];
        for (int y = 0; y < matrix.Height; y++)
        for (int x = 0; x < matrix.Width; x++)
        {
            int offset = (y * matrix.Width + x) * 4;
            bool dark = matrix[x, y] ^ inverted;
            pixels[offset] = pixels[offset + 1] = pixels[offset + 2] =
                dark ? (byte)0 : (byte)255;
            pixels[offset + 3] = !dark && transparent ? (byte)0 : (byte)255;
        }
        BitmapSource image = BitmapSource.Create(matrix.Width, matrix.Height,
            96, 96, PixelFormats.Bgra32, null, pixels, matrix.Width * 4);
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Places two 360×360 codes on an 800×400 white canvas at (20,20) and (420,20). The byte offset
    /// is row·stride + column·4, so the left code starts at 20·3200 + 80 = 64,080.
    /// </summary>
    private static BitmapSource Pair(string left, string right,
        bool invertedRight = false)
    {
        BitmapSource leftImage = Image(left);
        BitmapSource rightImage = Image(right, false, invertedRight);
        byte[] pixels = Enumerable.Repeat((byte)255, 800 * 400 * 4).ToArray();
        leftImage.CopyPixels(new Int32Rect(0, 0, 360, 360), pixels,
            800 * 4, 20 * 800 * 4 + 20 * 4);
        rightImage.CopyPixels(new Int32Rect(0, 0, 360, 360), pixels,
            800 * 4, 20 * 800 * 4 + 420 * 4);
        BitmapSource pair = BitmapSource.Create(800, 400, 96, 96,
            PixelFormats.Bgra32, null, pixels, 800 * 4);
        pair.Freeze();
        return pair;
    }

    /// <summary>
    /// Returns the number of failed checks after writing the report. A check that throws anything
    /// other than the expected exception types ends the run, but the temporary folder is still
    /// removed.
    /// </summary>
    public static async Task<int> RunAsync(string path)
    {
        Dictionary<string, bool> checks = [];
        void Check(string name, bool value) => checks[name] = value;
        // Passes only when the action throws a QrImportException whose message equals the
        // localized key and leaks no token. If the action returns normally, the check fails.
        void CheckFailure(string name, Action action, string key)
        {
            try
            {
                action();
                Check(name, false);
            }
            catch (QrImportException exception)
            {
                Check(name, exception.Message == Loc.T(key)
                    && !exception.Message.Contains(Token));
            }
        }

        // A unique temporary folder keeps parallel runs apart. It is deleted in the finally block.
        string root = Path.Combine(Path.GetTempPath(),
            "Howl-QR-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            BitmapSource image = Image(Link);
            Check("LocalHowlQr", QrImageReader.ReadBitmap(image) == Link);
            Check("LocalVlessQr", QrImageReader.ReadBitmap(Image(Vless)) == Vless);
            Check("LocalJsonQr", QrImageReader.ReadBitmap(Image(Raw)) == Raw);
            Check("UnicodeQr", QrImageReader.ReadBitmap(
                Image(Vless + "-Профиль")) == Vless + "-Профиль");
            Check("TransparentQr", QrImageReader.ReadBitmap(
                Image(Link, transparent: true)) == Link);
            Check("InvertedQr", QrImageReader.ReadBitmap(
                Image(Link, inverted: true)) == Link);
            // Rotated copies exercise AutoRotate, and the half-scale copy exercises a small code.
            foreach (int angle in new[] { 90, 180, 270 })
            {
                TransformedBitmap rotated = new(image,
                    new System.Windows.Media.RotateTransform(angle));
                rotated.Freeze();
                Check("Rotated" + angle, QrImageReader.ReadBitmap(rotated) == Link);
            }
            TransformedBitmap small = new(image,
                new System.Windows.Media.ScaleTransform(0.5, 0.5));
            small.Freeze();
            Check("SmallQr", QrImageReader.ReadBitmap(small) == Link);

            BitmapEncoder[] encoders =
            [
                new PngBitmapEncoder(),
                new JpegBitmapEncoder { QualityLevel = 90 },
                new BmpBitmapEncoder()
            ];
            // Each format is written to disk and read back. Opening the file again with
            // FileShare.None then succeeds only if ReadFile has already released its stream.
            foreach (BitmapEncoder encoder in encoders)
            {
                string imagePath = Path.Combine(root, encoder.GetType().Name + ".image");
                encoder.Frames.Add(BitmapFrame.Create(image));
                using (FileStream output = File.Create(imagePath))
                    encoder.Save(output);
                Check(encoder.GetType().Name, QrImageReader.ReadFile(imagePath) == Link);
                using FileStream exclusive = new(imagePath, FileMode.Open,
                    FileAccess.ReadWrite, FileShare.None);
                Check(encoder.GetType().Name + "FileReleased", exclusive.Length > 0);
            }

            // Two different codes must be refused. The mixed-polarity pair passes only if the
            // inverted pass also reports the light-on-dark code.
            CheckFailure("DifferentCodesRejected",
                () => QrImageReader.ReadBitmap(Pair(Link, Vless)), "qr_multiple");
            CheckFailure("MixedPolarityCodesRejected",
                () => QrImageReader.ReadBitmap(Pair(Link, Vless, true)), "qr_multiple");
            Check("RepeatedSameCodeAccepted",
                QrImageReader.ReadBitmap(Pair(Link, Link)) == Link);

            // A plain white bitmap decodes to no candidates.
            BitmapSource blank = BitmapSource.Create(64, 64, 96, 96,
                PixelFormats.Gray8, null, Enumerable.Repeat((byte)255, 64 * 64)
                    .ToArray(), 64);
            CheckFailure("NoQrRejected",
                () => QrImageReader.ReadBitmap(blank), "qr_not_found");

            // This text file carries a .png name and the token, so it checks both the decoder
            // failure and that the message does not leak the content.
            string bad = Path.Combine(root, "corrupt.png");
            File.WriteAllText(bad, "not an image " + Token);
            CheckFailure("InvalidImageSanitized",
                () => QrImageReader.ReadFile(bad), "qr_image_invalid");
            CheckFailure("MissingFileSanitized",
                () => QrImageReader.ReadFile(Path.Combine(root, Token)),
                "qr_image_invalid");
            // SetLength makes the file one byte over the limit without writing any image data.
            string big = Path.Combine(root, "large.png");
            using (FileStream output = File.Create(big))
                output.SetLength(QrImageReader.MaxFileBytes + 1);
            CheckFailure("FileSizeLimited",
                () => QrImageReader.ReadFile(big), "qr_too_large");
            CheckFailure("DimensionLimited",
                () => QrImageReader.CheckDimensions(8193, 100), "qr_too_large");
            CheckFailure("PixelCountLimited",
                () => QrImageReader.CheckDimensions(8192, 2049), "qr_too_large");
            // An 8193-pixel-wide PNG is small on disk but must be refused on its dimensions before
            // any pixels are copied.
            BitmapSource wide = BitmapSource.Create(8193, 1, 96, 96,
                PixelFormats.Gray8, null, new byte[8193], 8193);
            PngBitmapEncoder wideEncoder = new();
            wideEncoder.Frames.Add(BitmapFrame.Create(wide));
            string widePath = Path.Combine(root, "wide.png");
            using (FileStream output = File.Create(widePath))
                wideEncoder.Save(output);
            CheckFailure("ImageMetadataLimitBeforePixelCopy",
                () => QrImageReader.ReadFile(widePath), "qr_too_large");
            GifBitmapEncoder gifEncoder = new();
            gifEncoder.Frames.Add(BitmapFrame.Create(image));
            string gifPath = Path.Combine(root, "unsupported.gif");
            using (FileStream output = File.Create(gifPath))
                gifEncoder.Save(output);
            CheckFailure("UnsupportedImageFormatRejected",
                () => QrImageReader.ReadFile(gifPath), "qr_image_invalid");

            // The snapshot is frozen so that it can be decoded on a worker thread through
            // Task.Run.
            BitmapSource snapshot = MainViewModel.SnapshotQrImage(image);
            Check("ClipboardSnapshotFrozen", snapshot.IsFrozen);
            string decoded = await Task.Run(() => QrImageReader.ReadBitmap(snapshot));
            Check("ClipboardSnapshotWorkerDecodes", decoded == Link);

            // Decoded text is passed to the same import path used elsewhere. A Howl link must
            // yield its token, and the VLESS and JSON payloads must produce profiles that the core
            // validator accepts.
            ImportOutcome? howl = await UniversalImport.TryImportAsync(
                QrImageReader.ReadBitmap(image));
            Check("HowlPayloadUsesExistingParser", howl is
            {
                Kind: ImportKind.Howl,
                Token: Token
            });
            ImportOutcome foreign = (await UniversalImport.TryImportAsync(
                QrImageReader.ReadBitmap(Image(Vless))))!;
            await SubscriptionCoreValidator.CheckAsync(foreign.ConfigJson);
            Check("VlessProfileAcceptedByRealCore",
                foreign.Kind == ImportKind.EditableProfile);
            ImportOutcome rawProfile = (await UniversalImport.TryImportAsync(
                QrImageReader.ReadBitmap(Image(Raw))))!;
            await SubscriptionCoreValidator.CheckAsync(rawProfile.ConfigJson);
            Check("JsonProfileAcceptedByRealCore",
                rawProfile.Kind == ImportKind.EditableProfile);
            ImportOutcome invalidProfile = (await UniversalImport.TryImportAsync(
                QrImageReader.ReadBitmap(Image(
                    "{\"outbounds\":[{\"type\":\"fictional-invalid-qr-node\"}]}"))))!;
            // The validator is expected to throw SubscriptionProfileException for an unknown
            // outbound type. Completing normally records a failure.
            try
            {
                await SubscriptionCoreValidator.CheckAsync(invalidProfile.ConfigJson);
                Check("InvalidProfileRejectedByRealCore", false);
            }
            catch (SubscriptionProfileException)
            {
                Check("InvalidProfileRejectedByRealCore", true);
            }
            // A Wi-Fi QR decodes fine but must not be treated as a profile, so the import returns
            // null.
            ImportOutcome? wifi = await UniversalImport.TryImportAsync(
                QrImageReader.ReadBitmap(Image(
                    "WIFI:T:WPA;S:Example;P:fictional;;")));
            Check("WifiQrNotAProfile", wifi is null);

            // The stub handler counts requests and returns Raw, proving that the decoded URL is
            // fetched exactly once and recorded as the source.
            int calls = 0;
            using HttpClient http = new(new Handler(_ =>
            {
                calls++;
                return new HttpResponseMessage(System.Net.HttpStatusCode.OK)
                {
                    Content = new StringContent(Raw)
                };
            }));
            const string url = "https://example.test/qr-subscription";
            string decodedSubscription = QrImageReader.ReadBitmap(Image(url));
            ImportOutcome? remote = await UniversalImport.TryImportAsync(
                decodedSubscription, http: http);
            await SubscriptionCoreValidator.CheckAsync(remote!.ConfigJson);
            Check("RemoteSubscriptionUsesExistingFetchAndSource",
                calls == 1 && remote.SourceUrl == url);
            // Results from other check sets are merged by name, so a duplicate name overwrites an
            // earlier entry.
            foreach (KeyValuePair<string, bool> item in await
                new MainViewModel().CheckQrEntryAsync())
                checks[item.Key] = item.Value;
            foreach (KeyValuePair<string, bool> item in
                await QrCapture.ScreenQrCaptureSessionChecks.RunAsync())
                checks[item.Key] = item.Value;
        }
        finally
        {
            Directory.Delete(root, true);
        }

        int failures = checks.Values.Count(value => !value);
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            passed = checks.Count - failures,
            failed = failures,
            results = checks
        }, new JsonSerializerOptions { WriteIndented = true }));
        return failures;
    }

    /// <summary>
    /// Answers every request synchronously from the delegate, so no network is used.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> run)
        : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken ct) => Task.FromResult(run(request));
    }
}
