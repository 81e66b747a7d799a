/*
 * Turns a debate countdown target and elapsed time into whole seconds left, rounded up, or null
 * for invalid input.
 */
using System;
namespace BelbeMex.Debate
{
 internal static class DebateText
 {
  internal static int? Remaining(float target, float elapsed)
  {
   if(!float.IsFinite(target)||!float.IsFinite(elapsed)||!(target>0)||!(elapsed>=0)||!(target<=int.MaxValue))return null;
   return(int)Math.Ceiling(Math.Max(0d,(double)target-elapsed));
  }
 }
}
