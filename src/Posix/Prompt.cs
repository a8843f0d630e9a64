/*
 * Fills the Opt-typed public properties of an object from command-line arguments by reflection,
 * and prints help and diagnostics. ParseArgs splits the arguments at the first "--", expands
 * grouped short flags, and gets from MapProperties a table keyed by "--name" and "-f". One shared
 * enumerator lets an option consume its argument token, while other tokens go to the operand
 * property. PrintHelp rebuilds the same table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Posix {
  internal static class Prompt {
    /// <summary>
    /// Needs a parameterless constructor; the other overload fills the new instance, which is then
    /// returned.
    /// </summary>
    public static T ParseArgs<T>(IEnumerable<string> args) where T : new() {
      var r = new T();
      ParseArgs(args, r);
      return r;
    }
    /// <summary>
    /// Errors are reported by throwing InvalidUsageException, so the result is true whenever it
    /// returns.
    /// </summary>
    public static bool ParseArgs(IEnumerable<string> args, object target) {
      // Everything after the first "--" is an operand; with no "--" this is empty.
      var operands = args.SkipWhile(x => x != "--").Skip(1).ToArray();
      // Grouped short flags are split per character: "-vx" becomes "-v", "-x", while "-v" and
      // "--name" pass unchanged. Hence "-o5" becomes "-o", "-5".
      var opts = args.TakeWhile(x => x != "--")
          .Select(arg => new { arg, isGrouped = arg.Length > 2 && arg.StartsWith("-") && !arg.StartsWith("--")})
          .Select(a => (a.isGrouped) ? a.arg.Skip(1).Select(c => "-" + c) : a.arg.AsSingle())
          .SelectMany(x => x)
          .ToArray();
      var map = MapProperties(target);
      // Set appends to existing values, so each descriptor is reset first; a property keyed by
      // both flag and name is reset twice.
      map.Values.ForEach(prop => prop.Reset());
      var optsEnum = opts.Cast<string>().GetEnumerator();
      // ParseOptOrOperand may advance this same enumerator to take an option's argument.
      while (optsEnum.MoveNext())
        ParseOptOrOperand(map, optsEnum);
      var operandsEnum = operands.Cast<string>().GetEnumerator();
      while (operandsEnum.MoveNext())
        ParseOperand(map, operandsEnum);
      return true;
    }
    static void ParseOptOrOperand(Dictionary<string, Property> map, IEnumerator<string> args) {
      var arg = args.Current;
      if (arg.StartsWith("-")) {
        // Any token starting with "-", even a lone "-", must be a known key or parsing stops with
        // an error.
        var p = map.ContainsKey(arg) ? map[arg] : null;
        if (p == null) throw new InvalidUsageException("Argumento não esperado: " + arg, null);
        string argv = null;
        if (p.HasArg) {
          // The next token is the argument even if it starts with "-"; a trailing option without
          // one is an error.
          if (!args.MoveNext()) throw new InvalidUsageException("A opção espera um argumento: " + arg, null);
          argv = args.Current;
        }
        Set(p, argv);
      }
      else ParseOperand(map, args);
    }
    static void ParseOperand(Dictionary<string, Property> map, IEnumerator<string> args) {
      // Every operand goes to the first operand-marked property found, so several operands
      // accumulate on one property; without one, any operand is an error.
      var prop = map.Values.Where(prop => prop.IsOperand).FirstOrDefault();
      if (prop == null) throw new InvalidUsageException("Argumento não esperado: " + args.Current, null);
      Set(prop, args.Current);
    }
    /// <summary>
    /// Only public properties typed as Opt or a subtype are mapped. Names come from OptAttribute,
    /// else "Help" gets -h/--help, else the kebab-cased property name; argument names default to
    /// "VALOR".
    /// </summary>
    static Dictionary<string, Property> MapProperties(object target) {
      var ret = new Dictionary<string, Property>();
      foreach (var x in target.GetType().GetProperties()) {
        var type = x.PropertyType;
        if (typeof(Opt).IsAssignableFrom(type)) {
          var prop = new Property() { Host = target, Accessor = x, HasArg = typeof(OptArg).IsAssignableFrom(type) };
          var optAttr = x.GetCustomAttributes(true).OfType<OptAttribute>().FirstOrDefault();
          if (optAttr != null) {
            prop.Flag = optAttr.ShortName;
            prop.Name = optAttr.LongName;
          } else if (x.Name == "Help") {
            prop.Flag = 'h';
            prop.Name = "help";
          }
          prop.Name = prop.Name ?? x.Name.ToKebabCase();
          var argAttr = x.GetCustomAttributes(true).OfType<OptArgAttribute>().FirstOrDefault();
          if (argAttr != null) {
            prop.ArgName = argAttr.Name;
          } else if (prop.HasArg) {
            prop.ArgName = "VALOR";
          }
          var operandAttr = x.GetCustomAttributes(true).OfType<OperandAttribute>().FirstOrDefault();
          if (operandAttr != null) {
            prop.IsOperand = true;
            prop.ArgName = String.IsNullOrEmpty(operandAttr.Name) ? x.Name : operandAttr.Name;
          }
          var helpAttr = x.GetCustomAttributes(true).OfType<HelpAttribute>().FirstOrDefault();
          if (helpAttr != null) {
            prop.Help = helpAttr.Text;
          }
          if (prop.Name == "help" && String.IsNullOrWhiteSpace(prop.Help))
            prop.Help = @"Imprime esta ajuda.";
          // Registered under both keys, so the same descriptor can appear twice in Values.
          if (prop.Flag != null)
            ret["-" + prop.Flag] = prop;
          ret["--" + prop.Name] = prop;
        }
      }
      return ret;
    }
    /// <summary>
    /// Marks the option as On. For an OptArg the value is space-joined to earlier ones ("a" then
    /// "b" gives "a b"); for an OptArgArray it is split on commas and appended ("x,y" then "z"
    /// gives x, y, z).
    /// </summary>
    static void Set(Property property, string value) {
      var opt = property.Value;
      var arg = property.Value as OptArg;
      var opts = property.Value as OptArgArray;
      opt.On = true;
      if (arg != null) {
        arg.Value = String.Join(" ", (arg.Value.AsSingle().Where(x => x != null).Concat(value.AsSingle())));
      }
      if (opts != null) {
        opts.Items = opts.Items.Concat(value.Split(',')).ToArray();
      }
    }
    /// <summary>
    /// Writes the header (HelpHeaderAttribute text or the entry assembly name), usage lines,
    /// options, the operand and the footer to standard output.
    /// </summary>
    public static void PrintHelp(object opts) {
      var exe = Assembly.GetEntryAssembly().GetName().Name;
      var header = opts.GetType().GetCustomAttributes(true).OfType<HelpHeaderAttribute>().Select(a => a.Text)
        .SingleOrDefault()
        ?? exe;
      var footer = opts.GetType().GetCustomAttributes(true).OfType<HelpFooterAttribute>().Select(a => a.Text)
        .FirstOrDefault();
      var map = MapProperties(opts);
      var collection = map.Values;
      var operand = collection.FirstOrDefault(p => p.IsOperand);
      // Except also drops duplicates, so an option keyed by both flag and name is listed once.
      var options = collection.Except(operand.AsSingle());
      Console.WriteLine(header);
      var usages = opts.GetType().GetCustomAttributes(true).OfType<HelpUsageAttribute>();
      if (usages.Any()) {
        Console.WriteLine("Uso:");
        foreach (var u in usages) {
          Console.Write("  ");
          Console.Write(exe);
          Console.Write(" ");
          Console.WriteLine(u.Text);
        }
      } else {
        // Without HelpUsageAttribute a generic line is built, such as "tool Opções FILE".
        Console.WriteLine("Uso:");
        Console.Write("  ");
        Console.Write(exe);
        Console.Write(" ");
        if (options.Any())
          Console.Write("Opções ");
        if (operand != null) {
          Console.Write(operand.ArgName);
        }
        Console.Out.WriteLine();
      }
      if (options.Any()) {
        Console.WriteLine("Opções:");
        foreach (var o in options) {
          Console.Write("  ");
          if (o.Flag != null) {
            Console.Write("-");
            Console.Write(o.Flag);
            Console.Write(", ");
          }
          else {
            Console.Write("    ");
          }
          Console.Write("--");
          Console.Write(o.Name);
          if (o.HasArg) {
            Console.Write(" ");
            Console.Write(o.ArgName);
          }
          Console.WriteLine();
          if (!String.IsNullOrWhiteSpace(o.Help))
            foreach (var x in o.Help.Split('\n', '\r').Where(x => !String.IsNullOrWhiteSpace(x))) {
              Console.Write("          ");
              Console.WriteLine(x);
            }
        }
      }
      if (operand != null && !String.IsNullOrWhiteSpace(operand.Help)) {
        Console.WriteLine("Operando:");
        Console.Write("  ");
        Console.WriteLine(operand.ArgName);
        foreach (var x in operand.Help.Split('\n', '\r').Where(x => !String.IsNullOrWhiteSpace(x))) {
          Console.Write("          ");
          Console.WriteLine(x);
        }        
      }
      // A missing footer prints an empty line.
      Console.WriteLine(footer);
    }
    /// <summary>
    /// Writes the cause, one indented line per non-blank line, then a pointer to --help, all to
    /// standard error.
    /// </summary>
    public static void PrintInvalidUsage(String cause) {
      var exe = Assembly.GetEntryAssembly().GetName().Name;
      Console.Error.WriteLine("Uso incorreto.");
      if (cause != null)
        foreach (var x in cause.Split('\n', '\r').Where(x => !String.IsNullOrWhiteSpace(x))) {
          Console.Error.Write("  ");
          Console.Error.WriteLine(x);
        }
      Console.Error.WriteLine("Para mais detalhes use:");
      Console.Error.Write("  ");
      Console.Error.Write(exe);
      Console.Error.WriteLine(" --help");
    }
    public static void PrintInvalidUsage(String format, params Object[] args) {
      PrintInvalidUsage(String.Format(format, args));
    }
    public static void PrintInfo(String message) {
      // The prefix has no line break, so the first non-blank line follows it and later lines are
      // unprefixed.
      Console.Error.Write("[info]");
      foreach (var x in message.Split('\n', '\r').Where(x => !String.IsNullOrWhiteSpace(x)))
        Console.Error.WriteLine(x);
    }
    public static void PrintInfo(String format, params Object[] args) {
      Console.Error.Write("[info]");
      Console.Error.WriteLine(format, args);
    }
    public static void PrintWarn(String message) {
      Console.Error.Write("[warn]");
      foreach (var x in message.Split('\n', '\r').Where(x => !String.IsNullOrWhiteSpace(x)))
        Console.Error.WriteLine(x);
    }
    public static void PrintWarn(String format, params Object[] args) {
      Console.Error.Write("[warn]");
      Console.Error.WriteLine(format, args);
    }
    public static void PrintFault(Exception ex, String message) {
      // Message lines come first, then the exception message and stack trace between dashed
      // separators; either part is skipped when null.
      Console.Error.Write("[error]");
      if (message != null)
        foreach (var x in message.Split('\n', '\r').Where(x => !String.IsNullOrWhiteSpace(x)))
          Console.Error.WriteLine(x);
      if (ex != null) {
        Console.Error.WriteLine("- - - - - - - - - - - -");
        Console.Error.WriteLine(ex.Message);
        if (ex.StackTrace != null)
          Console.Error.WriteLine(ex.StackTrace);
        Console.Error.WriteLine("- - - - - - - - - - - -");
      }
    }
    public static void PrintFault(Exception ex, String format, params Object[] args) {
      PrintFault(ex, String.Format(format, args));
    }

    public static void WriteLine(Object text)
    {
        // Null is written as an empty line; anything else by its ToString.
        System.Console.WriteLine(text == null ? null : text.ToString());
    }
  }
}
