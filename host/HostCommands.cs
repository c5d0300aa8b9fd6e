/*
 * Each command line is split by FirstWord into a command word and its arguments, sent to a handler
 * by a case-insensitive switch, and any exception is turned into one printed line so the host
 * keeps running. Handlers that act on UI reach their object through Find, which walks every object
 * under Engine.RootObjects and matches a name path from the leaf upward; FindUsable adds the
 * active and interactable checks a player would face. Input commands only change key and axis
 * state in Engine, while press and wait advance HostLoop frames so game code sees the change. Show
 * walks the same hierarchy to print what is on screen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// The host's typed commands: clicks, keys, waits, `show`, editor menu items and components.
    /// One line at a time, on the main thread, between frames. NAME is an object name or a path
    /// `Parent/Child`; `NAME#N` picks the N-th object of that name (from 1). Active objects are
    /// found first, then inactive ones (so a refusal can be printed).
    /// </summary>
    public static class HostCommands
    {
        /// <summary>
        /// Runs one command line, writing what it prints to output. Blank lines and lines starting
        /// with '#' are ignored.
        /// </summary>
        public static void Execute(string line, TextWriter output)
        {
            // A null line becomes empty, so it returns at the blank check below instead of
            // reaching FirstWord.
            line = line?.Trim() ?? "";
            if (line.Length == 0 || line.StartsWith("#"))
                return;
            // For `type NameInput Bob Smith` this gives command "type" and rest "NameInput Bob
            // Smith"; the handler splits rest again into the name and the text "Bob Smith".
            string command = FirstWord(line, out string rest);
            try
            {
                switch (command.ToLowerInvariant())
                {
                    case "click": Click(rest, output); break;
                    case "hover": Hover(rest, output); break;
                    case "type": TypeText(rest, output); break;
                    // The dropdown gets the option index, not its text: `select Quality 2` sets
                    // value 2.
                    case "select": SetControl<TMP_Dropdown>("select", rest, output, (d, v) => d.value = int.Parse(v, CultureInfo.InvariantCulture)); break;
                    case "slide": SetControl<Slider>("slide", rest, output, (s, v) => s.value = float.Parse(v, CultureInfo.InvariantCulture)); break;
                    case "toggle": SetControl<Toggle>("toggle", rest, output, (t, v) => t.isOn = ParseOnOff(v)); break;
                    case "press": Press(rest); break;
                    // Hold and release change key state without running a frame; the key stays
                    // down across later commands until released.
                    case "hold": Engine.SetKey(ParseKey(rest), true); break;
                    case "release": Engine.SetKey(ParseKey(rest), false); break;
                    case "axis": Axis(rest); break;
                    // RunFor runs at least one frame, so `wait 0` still advances the game once.
                    case "wait": HostLoop.RunFor(double.Parse(rest, CultureInfo.InvariantCulture)); break;
                    case "show": Show(output); break;
                    case "menu": Menu(rest, output); break;
                    case "add": Add(rest, output); break;
                    case "quit": Application.Quit(); break;
                    default: output.WriteLine($"unknown command: {command}"); break;
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                // Parse failures land here: int.Parse and float.Parse throw FormatException or
                // OverflowException, Enum.Parse throws ArgumentException for an unknown key name,
                // and ParseOnOff and Axis throw FormatException themselves.
                output.WriteLine($"{command}: bad arguments '{rest}' ({e.Message})");
            }
            catch (Exception e)
            {
                // Game code run by a click threw: logged, and the host goes on, as the engine does.
                output.WriteLine($"{command}: {e.GetType().Name}: {e.Message}");
                // The output gets one line while the full exception, with its stack trace, goes to
                // standard error.
                Console.Error.WriteLine(e);
            }
        }

        // ---------- controls ----------

        private static void Click(string name, TextWriter output)
        {
            // FindUsable has already printed why when it returns null.
            var go = FindUsable("click", name, output);
            if (go == null)
                return;
            bool handled = false;
            // Every Button and every other pointer-click handler on the object fires, in component
            // order. A Button also implements IPointerClickHandler, and the else-if keeps it from
            // firing twice.
            foreach (var component in go.GetComponents<Component>())
            {
                if (component is Button button)
                {
                    button.onClick.Invoke();
                    handled = true;
                }
                else if (component is IPointerClickHandler handler)
                {
                    // Handlers receive null in place of pointer event data.
                    handler.OnPointerClick(null);
                    handled = true;
                }
            }
            if (!handled)
                output.WriteLine($"click: {name} has nothing to click");
        }

        private static void Hover(string name, TextWriter output)
        {
            // Hover uses Find rather than FindUsable, so it checks only that the object is active,
            // not that it is interactable.
            var go = Find(name, output);
            if (go == null)
                return;
            if (!go.activeInHierarchy)
            {
                output.WriteLine($"refused: hover {name}: it is not active");
                return;
            }
            foreach (var handler in go.GetComponents<Component>().OfType<IPointerEnterHandler>())
                handler.OnPointerEnter(null);
        }

        private static void TypeText(string args, TextWriter output)
        {
            // The text is everything after the name, with inner spaces kept; an empty text clears
            // the field.
            string name = FirstWord(args, out string text);
            var go = FindUsable("type", name, output);
            if (go == null)
                return;
            var input = go.GetComponent<TMP_InputField>();
            if (input == null)
                output.WriteLine($"type: {name} is no input field");
            else
                input.text = text;
        }

        /// <summary>
        /// Shared by select, slide and toggle; the set callback parses the value, and its
        /// exceptions go to Execute's bad-arguments message.
        /// </summary>
        private static void SetControl<T>(string command, string args, TextWriter output, Action<T, string> set) where T : Component
        {
            string name = FirstWord(args, out string value);
            var go = FindUsable(command, name, output);
            if (go == null)
                return;
            var control = go.GetComponent<T>();
            if (control == null)
                output.WriteLine($"{command}: {name} has no {typeof(T).Name}");
            else
                set(control, value);
        }

        private static bool ParseOnOff(string value)
        {
            switch (value.Trim().ToLowerInvariant())
            {
                case "on": case "true": case "1": return true;
                case "off": case "false": case "0": return false;
                default: throw new FormatException("expected on or off");
            }
        }

        // ---------- input ----------

        private static void Press(string key)
        {
            // The key is down for exactly one frame, then released, so the game sees a single
            // press.
            var code = ParseKey(key);
            Engine.SetKey(code, true);
            HostLoop.Frame();
            Engine.SetKey(code, false);
        }

        private static KeyCode ParseKey(string key)
        {
            return (KeyCode)Enum.Parse(typeof(KeyCode), key.Trim(), true);
        }

        private static void Axis(string args)
        {
            // The split is on the last space so an axis name may contain spaces: `axis Mouse X
            // 0.5` gives name "Mouse X" and value 0.5. With no space there is no value, and the
            // command is rejected.
            int split = args.LastIndexOf(' ');
            if (split <= 0)
                throw new FormatException("expected: axis NAME VALUE");
            Engine.SetAxis(args.Substring(0, split).Trim(), float.Parse(args.Substring(split + 1), CultureInfo.InvariantCulture));
        }

        // ---------- show ----------

        /// <summary>
        /// Prints the active scene's name, then every active text, input, button, slider, toggle and
        /// dropdown with its object's name, indented by hierarchy (objects that only hold such
        /// things are printed as headings). What a CanvasGroup hides (alpha 0) is not on screen.
        /// </summary>
        public static void Show(TextWriter output)
        {
            output.WriteLine("scene: " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            // The root list is copied first, so objects made during the walk do not disturb the
            // enumeration.
            foreach (var root in Engine.RootObjects().ToList())
            {
                foreach (var line in ShowLines(root, 0))
                    output.WriteLine(line);
            }
        }

        private static List<string> ShowLines(GameObject go, int depth)
        {
            var lines = new List<string>();
            // An inactive object hides its whole subtree.
            if (go == null || !go.activeInHierarchy)
                return lines;
            var group = go.GetComponent<CanvasGroup>();
            // A CanvasGroup at alpha 0 hides the object and all its children, even active ones.
            if (group != null && group.alpha <= 0f)
                return lines;
            var children = new List<string>();
            var transform = go.transform;
            // Children are gathered first so a parent with nothing of its own can still be printed
            // as a heading when something below it is shown.
            for (int i = 0; i < transform.childCount; i++)
                children.AddRange(ShowLines(transform.GetChild(i).gameObject, depth + 1));
            string described = Describe(go);
            // For Canvas > Panel > Title (text "Hi"), the lines are "Canvas", "  Panel" and "
            // Title \"Hi\""; a Panel with no shown descendants is left out.
            if (described != null || children.Count > 0)
                lines.Add(new string(' ', depth * 2) + go.name + (described ?? ""));
            lines.AddRange(children);
            return lines;
        }

        private static string Describe(GameObject go)
        {
            var parts = new List<string>();
            foreach (var component in go.GetComponents<Component>())
            {
                // Several parts can share one line: a Button with TMP text on the same object
                // prints as `"Play" [button]`, in component order.
                switch (component)
                {
                    case TMP_Text text:
                        parts.Add(Quote(text.text));
                        break;
                    case TMP_InputField input:
                        parts.Add("[input " + Quote(input.text) + "]");
                        break;
                    case Button button:
                        var image = go.GetComponent<Image>();
                        string icon = image != null && image.sprite != null ? ", icon " + image.sprite.name : "";
                        parts.Add("[button" + (IsInteractable(go) ? "" : ", not interactable") + icon + "]");
                        break;
                    case Slider slider:
                        parts.Add("[slider " + slider.value.ToString("0.###", CultureInfo.InvariantCulture) + "]");
                        break;
                    case Toggle toggle:
                        parts.Add("[toggle " + (toggle.isOn ? "on" : "off") + "]");
                        break;
                    case TMP_Dropdown dropdown:
                        var options = dropdown.options;
                        // An index outside the options list prints an empty option text next to
                        // the raw index.
                        string option = options != null && dropdown.value >= 0 && dropdown.value < options.Count ? options[dropdown.value].text : "";
                        parts.Add("[dropdown " + Quote(option) + " (" + dropdown.value + ")]");
                        break;
                }
            }
            return parts.Count == 0 ? null : " " + string.Join(" ", parts);
        }

        private static string Quote(string text)
        {
            // Carriage returns are dropped and newlines escaped, so a multi-line text stays on one
            // output line.
            return "\"" + (text ?? "").Replace("\r", "").Replace("\n", "\\n") + "\"";
        }

        // ---------- editor ----------

        private static void Menu(string args, TextWriter output)
        {
            string name = FirstWord(args, out string item);
            // FirstWord unquotes only the name, so quotes around the item are trimmed here.
            item = item.Trim().Trim('"');
            // Quiet, so that a name with no object can still fall back to a data asset without a
            // "no object" line.
            var go = Find(name, output, quiet: true);
            IEnumerable<object> targets;
            if (go != null)
                targets = go.GetComponents<Component>();
            else if (Assets.Find(name) != null)
                targets = new object[] { Assets.Find(name) };
            else
            {
                output.WriteLine($"menu: no object or asset named {name}");
                return;
            }

            var items = new List<string>();
            // The first matching item runs and returns; on no match, items holds every label of
            // every target for the listing below.
            foreach (var target in targets.Where(t => t != null))
            {
                foreach (var (method, label) in ContextMenuItems(target.GetType()))
                {
                    items.Add(label);
                    // The item may be given as the menu label or as the method name, ignoring
                    // case.
                    if (string.Equals(label, item, StringComparison.OrdinalIgnoreCase) || string.Equals(method.Name, item, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            method.Invoke(target, null);
                            output.WriteLine($"menu: ran {target.GetType().Name}.{method.Name}");
                        }
                        catch (TargetInvocationException e)
                        {
                            // Invoke wraps the method's exception, so the inner one is printed.
                            output.WriteLine($"menu: {target.GetType().Name}.{method.Name} threw {e.InnerException}");
                        }
                        return;
                    }
                }
            }
            output.WriteLine($"menu: no item '{item}' on {name}; items: {string.Join(", ", items)}");
        }

        /// <summary>
        /// Every [ContextMenu] method of a type and its base types, with the menu text.
        /// </summary>
        public static IEnumerable<(MethodInfo method, string label)> ContextMenuItems(System.Type type)
        {
            // DeclaredOnly with a walk up the base types lists each level's methods once and also
            // reaches private base-class methods, which GetMethods on the derived type would not
            // return.
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var method in t.GetMethods(flags))
                {
                    // Only parameterless methods qualify, since Menu invokes them with no
                    // arguments.
                    if (method.GetParameters().Length != 0)
                        continue;
                    foreach (var data in method.CustomAttributes.Where(a => a.AttributeType == typeof(ContextMenu)))
                        yield return (method, data.ConstructorArguments.Count > 0 ? data.ConstructorArguments[0].Value as string : method.Name);
                }
            }
        }

        private static void Add(string args, TextWriter output)
        {
            string name = FirstWord(args, out string typeName);
            var go = Find(name, output);
            if (go == null)
                return;
            // Both the game's assembly and UnityEngine's are searched, by full or short name, for
            // non-abstract Component types.
            var matches = typeof(MainMenuManager).Assembly.GetTypes().Concat(typeof(GameObject).Assembly.GetTypes())
                .Where(t => typeof(Component).IsAssignableFrom(t) && !t.IsAbstract && (t.FullName == typeName || t.Name == typeName))
                .ToList();
            // Exactly one type must match; a short name shared by two namespaces must be given in
            // full.
            if (matches.Count != 1)
            {
                output.WriteLine(matches.Count == 0
                    ? $"add: no component type named {typeName}"
                    : $"add: {typeName} is ambiguous: {string.Join(", ", matches.Select(t => t.FullName))}");
                return;
            }
            // Add uses Find, not FindUsable, so inactive or non-interactable objects can still
            // receive components.
            go.AddComponent(matches[0]);
            output.WriteLine($"add: {matches[0].Name} added to {go.name}");
        }

        // ---------- finding ----------

        /// <summary>
        /// Finds an object by name or path (active first, then inactive); prints why when none is
        /// found.
        /// </summary>
        public static GameObject Find(string name, TextWriter output, bool quiet = false)
        {
            // `Button#2` gives index 2 and path "Button". A leading '#', a non-number such as
            // `#x`, or `#0` stays part of the name.
            string path = name.Trim().Trim('"');
            int index = 1;
            int hash = path.LastIndexOf('#');
            if (hash > 0 && int.TryParse(path.Substring(hash + 1), out int n) && n > 0)
            {
                index = n;
                path = path.Substring(0, hash);
            }
            // Segments are matched from the leaf upward and not anchored at a root: "Panel/Button"
            // matches any Button whose parent is a Panel, at any depth.
            string[] segments = path.Split('/');
            var all = new List<GameObject>();
            foreach (var root in Engine.RootObjects().ToList())
                Collect(root, all);
            var matches = all.Where(go => Matches(go, segments)).ToList();
            // Active matches come first, then inactive ones, each in depth-first order, and N
            // counts across the combined list.
            var ordered = matches.Where(go => go.activeInHierarchy).Concat(matches.Where(go => !go.activeInHierarchy)).ToList();
            if (ordered.Count >= index)
                return ordered[index - 1];
            // Quiet suppresses only the message; the result is null either way.
            if (!quiet)
                output.WriteLine($"no object named {name}");
            return null;
        }

        private static void Collect(GameObject go, List<GameObject> all)
        {
            if (go == null)
                return;
            all.Add(go);
            var transform = go.transform;
            for (int i = 0; i < transform.childCount; i++)
                Collect(transform.GetChild(i).gameObject, all);
        }

        private static bool Matches(GameObject go, string[] segments)
        {
            var transform = go.transform;
            for (int i = segments.Length - 1; i >= 0; i--)
            {
                // Running out of parents before the segments are used up means the path is longer
                // than the object's ancestry, so there is no match.
                if (transform == null || transform.gameObject.name != segments[i])
                    return false;
                transform = transform.parent;
            }
            return true;
        }

        /// <summary>
        /// Finds a control the player could use: refused (with a message) when it is inactive or
        /// not interactable.
        /// </summary>
        private static GameObject FindUsable(string command, string name, TextWriter output)
        {
            var go = Find(name, output);
            if (go == null)
                return null;
            if (!go.activeInHierarchy)
            {
                output.WriteLine($"refused: {command} {name}: it is not active");
                return null;
            }
            // Active is checked before interactable, so an inactive object always reports "not
            // active".
            if (!IsInteractable(go))
            {
                output.WriteLine($"refused: {command} {name}: it is not interactable");
                return null;
            }
            return go;
        }

        /// <summary>
        /// False when a Selectable on the object is not interactable, or a CanvasGroup on it or a
        /// parent is not.
        /// </summary>
        public static bool IsInteractable(GameObject go)
        {
            // Any non-interactable Selectable on the object is enough, even when another one on it
            // is interactable.
            if (go.GetComponents<Component>().OfType<Selectable>().Any(s => !s.interactable))
                return false;
            // A CanvasGroup on the object itself or on any ancestor can block interaction.
            for (var t = go.transform; t != null; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group != null && !group.interactable)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// `"Play Button" now` gives word "Play Button" and rest "now". An unclosed quote takes the
        /// remaining text: `"Play` gives "Play" and an empty rest. Empty text gives an empty word
        /// and rest.
        /// </summary>
        private static string FirstWord(string text, out string rest)
        {
            text = text.Trim();
            int end;
            string word;
            if (text.StartsWith("\""))
            {
                end = text.IndexOf('"', 1);
                if (end < 0)
                    end = text.Length;
                word = text.Substring(1, Math.Max(0, end - 1));
                // This skips the closing quote; with an unclosed quote, end is already the text's
                // length and stays there.
                end = Math.Min(text.Length, end + 1);
            }
            else
            {
                end = text.IndexOf(' ');
                if (end < 0)
                    end = text.Length;
                word = text.Substring(0, end);
            }
            rest = text.Substring(end).Trim();
            return word;
        }
    }
}
