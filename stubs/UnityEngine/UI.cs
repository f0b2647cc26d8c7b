// Stand-in for the Unity engine: UI Toolkit (UnityEngine.UIElements).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements;

public enum DisplayStyle { Flex, None }
public enum Visibility { Visible, Hidden }
public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
public enum WhiteSpace { Normal, NoWrap }
public enum Position { Relative, Absolute }
public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
public enum TrickleDown { NoTrickleDown, TrickleDown }
public enum LengthUnit { Pixel, Percent }

public struct Length
{
    public float value { get; set; }
    public LengthUnit unit { get; set; }
    public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
    public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
}

public struct Angle
{
    public float value { get; set; }
    public Angle(float value) => this.value = value;
    public static implicit operator Angle(float value) => new Angle(value);
}

public struct Rotate
{
    public Angle angle { get; set; }
    public Rotate(Angle angle) => this.angle = angle;
}

public struct StyleRotate
{
    public Rotate value { get; set; }
    public StyleRotate(Rotate value) => this.value = value;
}

public struct StyleEnum<T> where T : struct, IConvertible
{
    public T value { get; set; }
    public StyleEnum(T value) => this.value = value;
    public static implicit operator StyleEnum<T>(T value) => new StyleEnum<T>(value);
    public static bool operator ==(StyleEnum<T> left, StyleEnum<T> right) => EqualityComparer<T>.Default.Equals(left.value, right.value);
    public static bool operator !=(StyleEnum<T> left, StyleEnum<T> right) => !(left == right);
    public override bool Equals(object obj) => obj is StyleEnum<T> other && this == other;
    public override int GetHashCode() => value.GetHashCode();
}

public struct StyleLength
{
    public Length value { get; set; }
    public StyleLength(Length value) => this.value = value;
    public static implicit operator StyleLength(Length value) => new StyleLength(value);
}

public struct StyleColor
{
    public Color value { get; set; }
    public StyleColor(Color value) => this.value = value;
    public static implicit operator StyleColor(Color value) => new StyleColor(value);
}

public sealed class IStyle
{
    public StyleEnum<DisplayStyle> display { get; set; }
    public StyleEnum<Visibility> visibility { get; set; }
    public StyleEnum<Align> alignItems { get; set; }
    public StyleEnum<Justify> justifyContent { get; set; }
    public StyleEnum<WhiteSpace> whiteSpace { get; set; }
    public StyleEnum<Position> position { get; set; }
    public StyleRotate rotate { get; set; }
    public StyleLength left { get; set; }
    public StyleLength top { get; set; }
    public StyleColor backgroundColor { get; set; }
}

public sealed class IResolvedStyle
{
    readonly VisualElement _element;
    internal IResolvedStyle(VisualElement element) => _element = element;
    /// <summary>
    /// Display None on any ancestor gives None here. In Unity, display is not inherited, so
    /// resolvedStyle reports only the element's own value.
    /// </summary>
    public DisplayStyle display => Any(e => e.style.display == DisplayStyle.None) ? DisplayStyle.None : DisplayStyle.Flex;
    public Visibility visibility => Any(e => e.style.visibility == Visibility.Hidden) ? Visibility.Hidden : Visibility.Visible;
    bool Any(Func<VisualElement, bool> test) { for (var e = _element; e != null; e = e.parent) if (test(e)) return true; return false; }
}

public delegate void EventCallback<in TEventType>(TEventType evt);

public abstract class EventBase
{
    public bool isPropagationStopped { get; private set; }
    public void StopPropagation() => isPropagationStopped = true;
}

public class NavigationMoveEvent : EventBase { }
public class NavigationSubmitEvent : EventBase { }
public class NavigationCancelEvent : EventBase { }

public abstract class Focusable
{
    readonly List<(Action<EventBase> invoke, TrickleDown phase)> _callbacks = new();
    public abstract FocusController focusController { get; }
    public bool focusable { get; set; }
    public virtual bool canGrabFocus => focusable;
    public void Focus() { if (canGrabFocus) focusController.focused = this; }
    public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase
        => _callbacks.Add((e => { if (e is TEventType typed) callback(typed); }, useTrickleDown));
    /// <summary>
    /// StopPropagation here also skips the remaining callbacks on the same element. Unity lets
    /// those run and stops only the other elements on the path.
    /// </summary>
    internal void Invoke(EventBase evt, TrickleDown phase) { foreach (var c in _callbacks.ToArray()) if (c.phase == phase && !evt.isPropagationStopped) c.invoke(evt); }
}

public sealed class FocusController
{
    readonly IPanel _panel;
    internal Focusable focused;
    internal FocusController(IPanel panel) => _panel = panel;
    public Focusable focusedElement => focused is VisualElement element && element.panel == _panel ? focused : null;
}

public interface IPanel
{
    FocusController focusController { get; }
}

sealed class Panel : IPanel
{
    public FocusController focusController { get; }
    public Panel() => focusController = new FocusController(this);
}

public interface IVisualElementScheduler
{
    IVisualElementScheduledItem Execute(Action timerUpdateEvent);
}

public interface IVisualElementScheduledItem
{
    void Resume();
    void Pause();
    IVisualElementScheduledItem Every(long intervalMs);
}

sealed class ScheduledItem : IVisualElementScheduledItem
{
    static readonly List<ScheduledItem> s_items = new();
    static double s_nowMs;
    static ScheduledItem() { EngineLoop.AfterLateUpdate += Update; EngineLoop.Resetting += s_items.Clear; }
    readonly VisualElement _element;
    readonly Action _action;
    long _intervalMs;
    double _nextMs;
    public ScheduledItem(VisualElement element, Action action) { _element = element; _action = action; Resume(); }
    bool isActive => s_items.Contains(this);
    public void Resume() { if (!isActive) { _nextMs = s_nowMs; s_items.Add(this); } }
    public void Pause() => s_items.Remove(this);
    public IVisualElementScheduledItem Every(long intervalMs) { _intervalMs = intervalMs; return this; }
    static void Update(float deltaTime)
    {
        s_nowMs += deltaTime * 1000.0;
        foreach (var item in s_items.ToArray())
        {
            if (!item.isActive || item._nextMs > s_nowMs || item._element.panel == null) continue;
            if (item._intervalMs > 0) item._nextMs = s_nowMs + item._intervalMs; else item.Pause();
            item._action();
        }
    }
}

public struct UQueryBuilder<T> where T : VisualElement
{
    readonly List<T> _matches;
    internal UQueryBuilder(List<T> matches) => _matches = matches;
    public List<T> ToList() => new List<T>(_matches);
    public T First() => _matches.FirstOrDefault();
}

public class VisualElement : Focusable, IVisualElementScheduler
{
    internal readonly List<VisualElement> children = new();
    readonly HashSet<string> _classes = new();
    internal IPanel ownPanel;
    public string name { get; set; }
    public VisualElement parent { get; internal set; }
    public IPanel panel => ownPanel ?? parent?.panel;
    public override FocusController focusController => panel?.focusController;
    public virtual VisualElement contentContainer => this;
    public IStyle style { get; } = new IStyle();
    public IResolvedStyle resolvedStyle => new IResolvedStyle(this);
    public IVisualElementScheduler schedule => this;
    IVisualElementScheduledItem IVisualElementScheduler.Execute(Action timerUpdateEvent) => new ScheduledItem(this, timerUpdateEvent);
    public bool enabledSelf { get; private set; } = true;
    public void SetEnabled(bool value) => enabledSelf = value;
    public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);
    public bool visible { get => resolvedStyle.visibility == Visibility.Visible; set => style.visibility = value ? Visibility.Visible : Visibility.Hidden; }
    public override bool canGrabFocus => focusable && panel != null && enabledInHierarchy && resolvedStyle.display == DisplayStyle.Flex && visible;

    public void Add(VisualElement child) { child.RemoveFromHierarchy(); contentContainer.children.Add(child); child.parent = contentContainer; }
    public void Clear() { foreach (var child in contentContainer.children.ToArray()) child.RemoveFromHierarchy(); }
    public void RemoveFromHierarchy() { parent?.children.Remove(this); parent = null; }

    public void AddToClassList(string className) => _classes.Add(className);
    public void RemoveFromClassList(string className) => _classes.Remove(className);
    public bool ClassListContains(string cls) => _classes.Contains(cls);
    public void EnableInClassList(string className, bool enable) { if (enable) _classes.Add(className); else _classes.Remove(className); }

    IEnumerable<VisualElement> SelfAndDescendants() => children.SelectMany(c => c.SelfAndDescendants()).Prepend(this);
    public UQueryBuilder<T> Query<T>(string name = null, string className = null) where T : VisualElement =>
        new(SelfAndDescendants().OfType<T>().Where(e => (name == null || e.name == name) && (className == null || e.ClassListContains(className))).ToList());
    public T Q<T>(string name = null, string className = null) where T : VisualElement => Query<T>(name, className).First();
    public void SendEvent(EventBase e)
    {
        var path = new List<VisualElement>();
        for (var element = this; element != null; element = element.parent) path.Insert(0, element);
        foreach (var element in path) element.Invoke(e, TrickleDown.TrickleDown);
        for (int i = path.Count - 1; i >= 0; i--) path[i].Invoke(e, TrickleDown.NoTrickleDown);
    }
}

public class TextElement : VisualElement
{
    public string text { get; set; } = "";
}

public class Label : TextElement { }

public class Button : TextElement
{
    public event Action clicked;
    public Button(Action clickEvent) { focusable = true; clicked += clickEvent; }
    public void Click() { if (!enabledInHierarchy) return; try { clicked?.Invoke(); } catch (Exception e) { Debug.LogException(e); } } // the event system logs a handler's exception, as Unity does
}

public class TextField : VisualElement
{
    public string value { get; set; } = "";
    public string label { get; set; }
    public TextField() => focusable = true;
}

public class ScrollView : VisualElement
{
    readonly VisualElement _content = new() { name = "unity-content-container" };
    public override VisualElement contentContainer => _content;
    /// <summary>
    /// The mode is ignored, whereas Unity's ScrollView takes its scroll mode from it.
    /// </summary>
    public ScrollView(ScrollViewMode scrollViewMode) { children.Add(_content); _content.parent = this; }
}

public class UIDocument : MonoBehaviour
{
    VisualElement _root;
    public VisualElement rootVisualElement
    {
        get
        {
            if (_root == null) { _root = new VisualElement { name = name + "-container" }; _root.ownPanel = new Panel(); }
            return _root;
        }
    }
}
