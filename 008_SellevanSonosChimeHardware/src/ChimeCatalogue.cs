using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AzureFunction.Library.Service.Abstract;
using Sellevan.SonosChime.Hardware.Models;

namespace Sellevan.SonosChime.Hardware
{
    /// <summary>
    /// The built-in chimes, read from the chime catalogue service, and the link each chime value
    /// plays from.
    /// </summary>
    public class ChimeCatalogue
    {
        private readonly string _baseUrl;
        private readonly string _apiKey;
        private readonly Action<string> _log;
        private readonly Func<string, string> _resolveCustomAudio;

        /// <param name="resolveCustomAudio">Maps a stored chime value (an upload or speech id) to
        /// its link, or null when there is none.</param>
        public ChimeCatalogue(string baseUrl, string apiKey, Action<string> log, Func<string, string> resolveCustomAudio)
        {
            _baseUrl = baseUrl;
            _apiKey = apiKey;
            _log = log ?? delegate { };
            _resolveCustomAudio = resolveCustomAudio;
        }

        /// <summary>
        /// The catalogue's chimes with their descriptions. A catalogue that does not answer 200
        /// throws, with the status in the message.
        /// </summary>
        public async Task<IList<ChimeCatalogueEntry>> GetChimesAsync()
        {
            var names = await Service().GetAllChimeNamesEndpoint().ConfigureAwait(false);

            if (names.StatusCode != 200 || names.files == null)
            {
                throw new InvalidOperationException("The chime catalogue answered " + names.StatusCode + ".");
            }

            return names.files
                .Select(file => new ChimeCatalogueEntry { FileName = file.filename, Description = file.description })
                .ToList();
        }

        /// <summary>
        /// The link a chime value plays from: a catalogue file's link, a stored chime's link, or the
        /// link of a url: value. Null when there is none.
        /// </summary>
        public async Task<string> GetChimeUrlAsync(string chime)
        {
            switch (ChimeSource.KindOf(chime))
            {
                case ChimeSourceKind.Url:
                    return ChimeSource.ExplicitUrl(chime);

                case ChimeSourceKind.Upload:
                case ChimeSourceKind.Speech:
                    return _resolveCustomAudio(chime);

                case ChimeSourceKind.None:
                    return null;
            }

            var service = Service();

            // The file is asked for in the container the catalogue lists its chimes in.
            var names = await service.GetAllChimeNamesEndpoint().ConfigureAwait(false);
            var detail = await service.GetChimeByFileNameEndpoint(names.container, chime).ConfigureAwait(false);

            if (detail.StatusCode != 200 || string.IsNullOrEmpty(detail.filename))
            {
                _log("The chime catalogue has no chime '" + chime + "' (" + detail.StatusCode + ").");
                return null;
            }

            return detail.filename;
        }

        private ChimeService Service()
        {
            return new AzureFunction.Library.Hardware(_baseUrl, _apiKey).Call<ChimeService>();
        }
    }
}
