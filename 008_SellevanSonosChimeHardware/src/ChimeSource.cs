namespace Sellevan.SonosChime.Hardware
{
    using System;

    /// <summary>
    /// What a configured chime refers to, read from its `chime`
    /// value. The value is one of four things: a catalogue relative
    /// path, a recording stored in a numbered slot, a speech id, or
    /// an absolute URL.
    ///
    /// The prefixes are lower-case and checked case-insensitively.
    /// </summary>
    public static class ChimeSource
    {
        /// <summary>A recording stored in a numbered slot. The
        /// remainder is the slot number.</summary>
        public const string UploadPrefix = "custom:";

        /// <summary>A speech utterance. The remainder is the speech
        /// id.</summary>
        public const string SpeechPrefix = "say:";

        /// <summary>An absolute URL.</summary>
        public const string UrlPrefix = "url:";

        /// <summary>An upper bound on the length of an explicit
        /// URL.</summary>
        public const int MaxUrlLength = 500;

        /// <summary>
        /// Classifies a `chime` value.
        ///
        /// A value with no recognised prefix is a catalogue reference,
        /// so this never fails.
        /// </summary>
        public static ChimeSourceKind KindOf(string chime)
        {
            // Null and empty are reported as None rather than Catalogue, so callers can tell an
            // unset chime from a catalogue path.
            if (string.IsNullOrEmpty(chime))
            {
                return ChimeSourceKind.None;
            }

            // Order matters only if one prefix could begin another; the three shown are distinct,
            // so a value matches at most one.
            if (chime.StartsWith(UploadPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return ChimeSourceKind.Upload;
            }

            if (chime.StartsWith(SpeechPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return ChimeSourceKind.Speech;
            }

            if (chime.StartsWith(UrlPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return ChimeSourceKind.Url;
            }

            // Anything unprefixed falls through here, including typos such as "custom" without the
            // colon.
            return ChimeSourceKind.Catalogue;
        }

        /// <summary>True for an uploaded recording or a speech
        /// utterance.</summary>
        public static bool IsStored(string chime)
        {
            var kind = KindOf(chime);
            return kind == ChimeSourceKind.Upload
                || kind == ChimeSourceKind.Speech;
        }

        /// <summary>
        /// The trimmed remainder of an explicit-URL value, or null
        /// when the value is not one or is not usable.
        ///
        /// The remainder is usable only when it is not empty, is no
        /// longer than <see cref="MaxUrlLength"/> and starts with
        /// `https://`.
        /// </summary>
        public static string ExplicitUrl(string chime)
        {
            if (KindOf(chime) != ChimeSourceKind.Url)
            {
                return null;
            }

            var url = chime.Substring(UrlPrefix.Length).Trim();
            if (url.Length == 0 || url.Length > MaxUrlLength)
            {
                return null;
            }

            if (!url.StartsWith(
                    "https://",
                    StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return url;
        }

        /// <summary>The chime value naming the recording in a slot.</summary>
        public static string ForUpload(int slot)
        {
            // Round-trips with SlotOf: ForUpload(3) gives "custom:3", and SlotOf of that gives 3.
            return UploadPrefix + slot.ToString();
        }

        /// <summary>The chime value naming a speech utterance.</summary>
        public static string ForSpeech(string id)
        {
            return SpeechPrefix + id;
        }

        /// <summary>
        /// The slot number named by an upload chime value, or 0 when
        /// the value is not one or its remainder is not a number.
        /// </summary>
        public static int SlotOf(string chime)
        {
            // Zero doubles as the failure value, so a value of "custom:0" cannot be told apart
            // from a non-upload value.
            if (KindOf(chime) != ChimeSourceKind.Upload)
            {
                return 0;
            }

            int slot;
            // TryParse accepts a leading sign and surrounding whitespace, so "custom:-2" yields
            // -2, and overflowing digits yield 0.
            if (!int.TryParse(
                    chime.Substring(UploadPrefix.Length), out slot))
            {
                return 0;
            }

            return slot;
        }
    }
}
