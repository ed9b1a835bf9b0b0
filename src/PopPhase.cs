/*
 * Declares PopPhase, an enum with three states: None, Requested and Out.
 */
using System.Runtime.CompilerServices;

namespace FmLlm;

/// <summary>
/// None is the zero value, so a PopPhase field that is never set reads as None.
/// </summary>
enum PopPhase { None, Requested, Out }
