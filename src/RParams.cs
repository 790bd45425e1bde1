using Soneta.Business;
using Soneta.Ksiega;

namespace tordeNor
{
    /// <summary>
    /// Parameters of the settlement actions; a non-null Konto replaces their default account.
    /// </summary>
    public class RParams : ContextBase
    {
        public RParams(Context cx) : base(cx) { }

        public KontoBase Konto { get; set; }
    }
}
