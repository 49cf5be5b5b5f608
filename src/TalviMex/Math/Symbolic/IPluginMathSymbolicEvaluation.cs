/*
 * Declares a symbolic evaluation hook that returns success and passes its result by reference.
 */
using System;
using TalviMex.Manager;

namespace TalviMex.Math.Symbolic
{
    public interface IPluginMathSymbolicEvaluation : IPluginHandleEvaluation, IPlugin, IDisposable
    {
        bool SymbolicEvaluation(MItem value, ref MItem result);
    }
}
