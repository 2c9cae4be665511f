// Stand-in for the till front program's plug-in API: only the members this project calls.
using System;

namespace Resto.Front.Api
{
    /// <summary>What the till front program creates from a plug-in assembly and disposes on its stop.</summary>
    public interface IFrontPlugin : IDisposable { }
}
