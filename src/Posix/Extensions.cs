/*
 * Helpers for the argument parser: wrap a value as a sequence, iterate eagerly, and kebab-case a
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Posix {
  internal static class Extensions {
    public static IEnumerable<T> AsSingle<T>(this T target) {
      yield return target;
    }
    public static IEnumerable<T> ForEach<T>(this IEnumerable<T> enumerable, Action<T> action) {
      foreach(var x in enumerable.ToArray())
        action(x);
      return enumerable;
    }
    public static String ToKebabCase(this String text) {
      // Example: "ReportPath" becomes "-Report-Path", then "report-path" after lowercasing and
      // dropping the first character.
      return Regex.Replace(text, @"([A-Z])", "-$1").ToLower().Substring(1);
    }
  }
}
