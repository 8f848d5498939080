/*
 * One LED's state; Json.NET matches keys case-insensitively when reading, so a sequence key fills
 * Sequence.
 */
using Newtonsoft.Json;

namespace Sellevan.GlobalCache.RestApi.ViewModels
{
    public class Led : ResponseBase
    {
        public string Sequence { get; set; }
    }
}
