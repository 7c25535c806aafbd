// Stands in for the Unity player: plays Unity's part for the game's one scene, and no more. It
// creates the GameRoot object and runs frames in real time until Application.Quit. Standard input
// stands in for the mouse, the keyboard and the screen, one command a line, applied between frames:
//   key NAME      press and release a key over one frame (f5, space, escape, digit1...; return too,
//                 which only reaches the focused text field)
//   down NAME / up NAME   hold / release a key, or the mouse's left or right button
//   point X Z     move the mouse to the screen point of the ground point (X, 0, Z)
//   click TEXT    click the first shown button whose text, else name, else inner label, is TEXT,
//                 or else the toggle with that label; `click ROW > TEXT` the one in the row of text ROW
//   choose LABEL > ENTRY   pick an entry of the shown dropdown (or set the slider) with that label
//   drag A to B ...   press the mouse on the shown element A, move it over each next one and let go on the
//                 last; elements by text as for click, or `.CLASS` for every shown element of the class
//   type TEXT     set the first shown text field's value, as typing would
//   screen        print the text of the shown UI, indented by depth
//   wait SECONDS  run frames for that long
// The end of input quits as Application.Quit does. Toasts and Debug.Log lines go to standard output.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using CircuitTycoon.Game;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace CircuitTycoon.Player
{
    internal static class Program
    {
        private const double FrameSeconds = 1.0 / 60.0;

        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        private static readonly HashSet<Label> Toasted = new HashSet<Label>();
        private static ButtonControl _tapped;
        private static double _waitUntil;

        private static void Main()
        {
            var input = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) input.Add(line);
                input.CompleteAdding();
            }) { IsBackground = true }.Start();

            // The scene holds one object; GameRoot.Awake builds everything else, the camera included.
            new GameObject("GameRoot").AddComponent<GameRoot>();

            double last = Clock.Elapsed.TotalSeconds;
            while (!Application.QuitRequested)
            {
                // A tapped key is released after its one frame; the next commands wait for that.
                while (_tapped == null && !Application.QuitRequested && Clock.Elapsed.TotalSeconds >= _waitUntil && input.TryTake(out var line))
                {
                    try
                    {
                        Apply(line.Trim());
                    }
                    catch (ArgumentException e)
                    {
                        Console.WriteLine("[Player] " + e.Message);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
                if (_tapped == null && Clock.Elapsed.TotalSeconds >= _waitUntil && input.IsCompleted) Application.Quit();
                if (Application.QuitRequested) break;

                double now = Clock.Elapsed.TotalSeconds;
                Frame((float)(now - last));
                last = now;
                double rest = last + FrameSeconds - Clock.Elapsed.TotalSeconds;
                if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
            PlayerLoop.Quit();
        }

        /// <summary>One frame: the engine's loop, then the new toasts; a tapped key is let go after it.</summary>
        internal static void Frame(float dt)
        {
            PlayerLoop.RunFrame(dt);
            PrintToasts();
            _tapped?.Release();
            _tapped = null;
        }

        internal static void Apply(string line)
        {
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string arg = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (verb)
            {
                case "":
                    break;
                case "key":
                    var key = Keyboard.current.Key(arg);
                    bool uiKey = Enum.TryParse(arg, true, out KeyCode code);
                    if (key == null && !uiKey) throw new ArgumentException("no key " + arg);
                    key?.Press();
                    _tapped = key;
                    // The focused text field hears the key too.
                    if (uiKey) (Focused() as VisualElement)?.SendEvent(new KeyDownEvent { keyCode = code });
                    break;
                case "down":
                case "up":
                    var button = arg == "left" ? Mouse.current.leftButton : arg == "right" ? Mouse.current.rightButton : Keyboard.current.Key(arg);
                    if (button == null) throw new ArgumentException("no key " + arg);
                    if (verb == "down") button.Press();
                    else button.Release();
                    break;
                case "point":
                    var xz = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    var screen = Camera.main.WorldToScreenPoint(new Vector3(xz[0], 0f, xz[1]));
                    Mouse.current.MoveTo(new Vector2(screen.x, screen.y));
                    break;
                case "click":
                    Click(arg);
                    break;
                case "choose":
                    Choose(arg);
                    break;
                case "drag":
                    Drag(arg);
                    break;
                case "type":
                    var field = Shown().OfType<TextField>().FirstOrDefault() ?? throw new ArgumentException("no text field shown");
                    field.Focus();
                    field.value = arg;
                    break;
                case "screen":
                    foreach (var doc in Documents()) Print(doc.rootVisualElement, 0);
                    break;
                case "wait":
                    _waitUntil = Clock.Elapsed.TotalSeconds + double.Parse(arg, CultureInfo.InvariantCulture);
                    break;
                default:
                    throw new ArgumentException("unknown command: " + line);
            }
        }

        private static UIDocument[] Documents() => UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None);

        private static Focusable Focused() =>
            Documents().Select(d => d.rootVisualElement.panel?.focusController.focusedElement).FirstOrDefault(f => f != null);

        /// <summary>The elements on screen, in tree order: in a document, with no undisplayed or hidden ancestor.</summary>
        private static IEnumerable<VisualElement> Shown()
        {
            var all = new List<VisualElement>();
            foreach (var doc in Documents()) doc.rootVisualElement.Query<VisualElement>().ForEach(all.Add);
            return all.Where(e =>
            {
                for (var p = e; p != null; p = p.parent)
                {
                    if (p.resolvedStyle.display == DisplayStyle.None || p.style.visibility == Visibility.Hidden) return false;
                }
                return e.panel != null;
            });
        }

        /// <summary>The shown elements, narrowed by `ROW > ` to the nearest ancestor of the text ROW that holds
        /// one that fits.</summary>
        private static List<VisualElement> Scope(ref string text, Func<List<VisualElement>, string, VisualElement> find)
        {
            var shown = Shown().ToList();
            int cut = text.IndexOf(" > ", StringComparison.Ordinal);
            if (cut < 0) return shown;
            string row = text.Substring(0, cut), inner = text.Substring(cut + 3);
            text = inner;
            List<VisualElement> best = null;
            // Of every element with that text, the one whose row is the narrowest: a window's own row, not the screen.
            foreach (var anchor in shown.Where(e => e is TextElement t && t.text == row))
                for (var p = anchor.parent; p != null; p = p.parent)
                {
                    var within = shown.Where(e => Ancestors(e).Contains(p)).ToList();
                    if (find(within, inner) == null) continue;
                    if (best == null || within.Count < best.Count) best = within;
                    break;
                }
            return best ?? throw new ArgumentException("no row shown: " + row);
        }

        private static IEnumerable<VisualElement> Ancestors(VisualElement e)
        {
            for (; e != null; e = e.parent) yield return e;
        }

        private static VisualElement FindButton(List<VisualElement> shown, string text)
        {
            var buttons = shown.OfType<Button>().ToList();
            return buttons.FirstOrDefault(x => x.text == text)
                ?? buttons.FirstOrDefault(x => x.name == text)
                ?? buttons.FirstOrDefault(x => x.Query<Label>().Where(l => l.text == text && shown.Contains(l)).First() != null)
                ?? (VisualElement)shown.OfType<Toggle>().FirstOrDefault(x => x.label == text);
        }

        private static void Choose(string arg)
        {
            int cut = arg.IndexOf(" > ", StringComparison.Ordinal);
            if (cut < 0) throw new ArgumentException("choose LABEL > ENTRY");
            string label = arg.Substring(0, cut), entry = arg.Substring(cut + 3);
            var shown = Shown().ToList();
            var dropdown = shown.OfType<DropdownField>().FirstOrDefault(d => d.label == label)
                ?? shown.OfType<DropdownField>().FirstOrDefault(d => d.label == null && d.choices.Contains(entry));
            if (dropdown != null)
            {
                if (!dropdown.choices.Contains(entry)) throw new ArgumentException($"no entry {entry} in {label}: " + string.Join(" | ", dropdown.choices));
                dropdown.value = entry;
                return;
            }
            var slider = shown.OfType<Slider>().FirstOrDefault(s => s.label == label) ?? throw new ArgumentException("no dropdown or slider shown: " + label);
            slider.value = float.Parse(entry, CultureInfo.InvariantCulture);
        }

        /// <summary>A drag across UI elements: the press, the moves and the release all go to the first one
        /// that takes the pointer, at the centre of each element's placed rectangle.</summary>
        private static void Drag(string arg)
        {
            var shown = Shown().ToList();
            var path = new List<VisualElement>();
            foreach (var part in arg.Split(" to "))
            {
                if (part.StartsWith(".")) path.AddRange(shown.Where(e => e.ClassListContains(part.Substring(1))));
                else path.Add(FindButton(shown, part) ?? shown.FirstOrDefault(e => e is TextElement t && (t.text == part || t.text.StartsWith(part + " ")))
                    ?? throw new ArgumentException("nothing shown: " + part));
            }
            if (path.Count == 0) throw new ArgumentException("nothing shown: " + arg);
            var receiver = Ancestors(path[0]).First(e => e.pickingMode == PickingMode.Position);
            var origin = Placed(receiver);
            for (int i = 0; i <= path.Count; i++)
            {
                var at = Placed(path[Math.Min(i, path.Count - 1)]).center;
                var local = at - new Vector2(origin.x, origin.y);
                receiver.SendEvent(i == 0 ? new PointerDownEvent { position = at, localPosition = local }
                    : i < path.Count ? new PointerMoveEvent { position = at, localPosition = local }
                    : new PointerUpEvent { position = at, localPosition = local });
            }
        }

        /// <summary>The rectangle of the element's nearest placed ancestor, or an empty one at the origin.</summary>
        private static Rect Placed(VisualElement e) =>
            Ancestors(e).Select(a => a.worldBound).FirstOrDefault(r => !float.IsNaN(r.x));

        private static void Click(string text)
        {
            var shown = Scope(ref text, FindButton);
            VisualElement b = FindButton(shown, text);
            if (b == null) throw new ArgumentException("no button shown: " + text);
            if (!b.enabledInHierarchy) Debug.Log("[Player] the button is disabled: " + text);
            // What a mouse click sends, in order.
            b.SendEvent(new PointerDownEvent());
            b.SendEvent(new PointerUpEvent());
            b.SendEvent(new ClickEvent());
        }

        private static void Print(VisualElement e, int depth)
        {
            if (e.resolvedStyle.display == DisplayStyle.None || e.style.visibility == Visibility.Hidden) return;
            string text = e switch
            {
                Button b => "[" + (b.text != "" || b.name == null ? b.text : "#" + b.name) + "]" + (b.enabledInHierarchy ? "" : " (disabled)"),
                TextElement t => t.text,
                TextField f => "text field: " + f.value,
                Toggle t => (t.value ? "[x] " : "[ ] ") + t.label,
                DropdownField d => d.label + ": " + d.value + " (v: " + string.Join(" | ", d.choices) + ")",
                Slider s => s.label + ": " + s.value.ToString("0.00", CultureInfo.InvariantCulture),
                _ => null,
            };
            if (!string.IsNullOrEmpty(text)) Console.WriteLine(new string(' ', 2 * depth) + text.Replace("\n", " | "));
            foreach (var c in e.Children()) Print(c, depth + 1);
        }

        /// <summary>Each new toast label is printed once, when it appears.</summary>
        private static void PrintToasts()
        {
            Toasted.RemoveWhere(l => l.panel == null);
            foreach (var doc in Documents())
            {
                var fresh = new List<Label>();
                doc.rootVisualElement.Query<Label>(className: "toast").ForEach(l =>
                {
                    if (Toasted.Add(l)) fresh.Add(l);
                });
                // The newest toast is inserted first, so the new ones print from the last.
                for (int i = fresh.Count - 1; i >= 0; i--) Console.WriteLine("[Toast] " + fresh[i].text);
            }
        }
    }
}
