/*
 * Lists three bracket modes: none, invisible and visible.
 */
using System;
using TalviMex.Manager;
using TalviMex;

namespace TalviMex.Math.Symbolic
{
    public enum MItemBrackets
    {
        None,
        Invisible,
        Visible
    }
}
