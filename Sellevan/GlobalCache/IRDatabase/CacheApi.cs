// PLACEHOLDER (issue 4)
using System.Collections.Generic;
using System.Threading.Tasks;
using Sellevan.Core.Utils;
using Sellevan.GlobalCache.IRDatabase.ViewModels;
using Sellevan.Logging.Abstractions;

namespace Sellevan.GlobalCache.IRDatabase
{
    public class CacheApi
    {
        public CacheApi(IHttpClient c, ILog log) { }
        public Task<bool> CheckIsServerOnline() => null;
        public Task<IList<Brand>> GetBrands() => null;
        public Task<IList<BrandType>> GetTypesForGivenBrand(string brand) => null;
        public Task<IList<Model>> GetModels(string brand, string type) => null;
        public Task<(bool, IList<Code>)> GetFullCodeset(string code, string a, string b, bool sandbox, bool c, string apiKey) => null;
        public Task<IList<IrFunction>> GetFunctionsOfCodeset(string code) => null;
        public Task<(bool, Code)> GetCodeOfFunction(string code, string fn, string a, string b, bool sandbox, string apiKey) => null;
    }
}
