// Stand-in for the Godot engine (GodotSharp 4.4.1): the node tree and its lifecycle. Scenes are not
// written, so GetNode<T> on a path that a scene would hold creates a T there on first lookup;
// GetNodeOrNull never creates.
using System.Reflection;

namespace Godot;

public partial class Node : GodotObject
{
    public enum InternalMode { Disabled, Front, Back }
    public enum ProcessModeEnum { Inherit, Pausable, WhenPaused, Always, Disabled }

    public const long NotificationEnterTree = 10;
    public const long NotificationExitTree = 11;
    public const long NotificationReady = 13;
    public const long NotificationApplicationFocusIn = 2016;
    public const long NotificationApplicationFocusOut = 2017;

    private readonly List<Node> _children = [];
    private Node? _parent;
    private SceneTree? _tree;
    private bool _readyDone;
    private bool? _processing;
    private StringName _name = "";
    internal bool QueuedForDeletion;

    public StringName Name
    {
        get => _name;
        set
        {
            _name = value;
            if (_parent != null) _parent.EnsureUniqueName(this);
        }
    }
    public Node? Owner { get; set; }
    public bool UniqueNameInOwner { get; set; }
    public ProcessModeEnum ProcessMode { get; set; }

    public event Action? Ready;
    public event Action? TreeEntered;
    public event Action? TreeExiting;
    public event Action? TreeExited;

    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _PhysicsProcess(double delta) { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _ShortcutInput(InputEvent @event) { }
    public virtual void _UnhandledInput(InputEvent @event) { }
    public virtual void _UnhandledKeyInput(InputEvent @event) { }

    public SceneTree GetTree() => _tree ?? throw new InvalidOperationException($"{Name} is not inside the scene tree.");
    public bool IsInsideTree() => _tree != null;
    public bool IsNodeReady() => _readyDone;
    public void RequestReady() => _readyDone = false;
    public Node? GetParent() => _parent;
    public T GetParent<T>() where T : class => (_parent as T)!;
    public Viewport GetViewport()
    {
        for (Node? node = _parent; node != null; node = node._parent) if (node is Viewport viewport) return viewport;
        return this as Viewport ?? _tree?.Root!;
    }
    public Window GetWindow()
    {
        for (Node? node = _parent; node != null; node = node._parent) if (node is Window window) return window;
        return this as Window ?? _tree?.Root!;
    }

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        ArgumentNullException.ThrowIfNull(node);
        // Godot logs an error and leaves the node unattached when it already has a parent, but
        // this stub throws InvalidOperationException instead.
        if (node._parent != null) throw new InvalidOperationException($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'.");
        // The forceReadableName and internal arguments are ignored in this stub. Godot keeps
        // internal children apart from the others and hides them from GetChildren unless
        // includeInternal is set.
        if (string.IsNullOrEmpty(node.Name)) node._name = "@" + node.GetType().Name + "@" + node.GetInstanceId();
        node._parent = this;
        _children.Add(node);
        EnsureUniqueName(node);
        if (_tree != null) node.PropagateEnter(_tree);
        // ChildEnteredTree fires here even when this node is outside the tree. Godot emits
        // child_entered_tree only while the child is entering the tree.
        ChildEnteredTree?.Invoke(node);
        if (_tree != null) node.PropagateReady();
    }

    public event Action<Node>? ChildEnteredTree;

    private void EnsureUniqueName(Node node)
    {
        var baseName = (string)node._name;
        var index = 2;
        while (_children.Any(child => child != node && child._name == node._name)) node._name = baseName + index++;
    }

    public void RemoveChild(Node node)
    {
        // Removing a node that is not a child throws here. Godot logs an error and returns
        // instead.
        if (node._parent != this) throw new InvalidOperationException($"Cannot remove child '{node.Name}' as it is not a child of '{Name}'.");
        if (node._tree != null) node.PropagateExit();
        _children.Remove(node);
        node._parent = null;
    }

    public void MoveChild(Node childNode, int toIndex)
    {
        if (!_children.Remove(childNode)) throw new InvalidOperationException("Node is not a child.");
        if (toIndex < 0) toIndex += _children.Count + 1;
        _children.Insert(Math.Clamp(toIndex, 0, _children.Count), childNode);
    }

    public int GetIndex(bool includeInternal = false) => _parent?._children.IndexOf(this) ?? -1;
    /// <summary>
    /// An index out of range throws ArgumentOutOfRangeException here, and includeInternal is
    /// ignored. Godot logs an error and returns null.
    /// </summary>
    public Node GetChild(int idx, bool includeInternal = false) => _children[idx < 0 ? _children.Count + idx : idx];
    public T GetChild<T>(int idx, bool includeInternal = false) where T : class => (T)(object)GetChild(idx, includeInternal);
    public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(_children);
    public bool IsAncestorOf(Node node)
    {
        for (var parent = node._parent; parent != null; parent = parent._parent) if (parent == this) return true;
        return false;
    }
    public bool IsQueuedForDeletion() => QueuedForDeletion;

    public Node? FindChild(string pattern, bool recursive = true, bool owned = true) =>
        FindChildren(pattern, "", recursive, owned).FirstOrDefault();

    /// <summary>
    /// The owned argument is ignored, so nodes without an owner match too. In Godot, owned set to
    /// true checks only descendants that have a valid owner.
    /// </summary>
    public Collections.Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
    {
        var found = new Collections.Array<Node>();
        var regex = new System.Text.RegularExpressions.Regex(
            "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");
        void Visit(Node parent)
        {
            foreach (var child in parent._children)
            {
                if (regex.IsMatch(child.Name) && (type.Length == 0 || IsOfClass(child, type))) found.Add(child);
                if (recursive) Visit(child);
            }
        }
        Visit(this);
        return found;
    }

    private static bool IsOfClass(Node node, string type)
    {
        for (var t = node.GetType(); t != null; t = t.BaseType) if (t.Name == type) return true;
        return false;
    }
    public Node GetNode(NodePath path) => GetNode<Node>(path);
    public Node? GetNodeOrNull(NodePath path) => Resolve(path);
    public T? GetNodeOrNull<T>(NodePath path) where T : class => Resolve(path) as T;

    /// <summary>
    /// Returns the node at <paramref name="path"/>. Where none is there yet, a scene would hold it, so
    /// a T is created there (and any missing node on the way, as a plain node of T's family).
    /// </summary>
    public T GetNode<T>(NodePath path) where T : class
    {
        var found = Resolve(path);
        if (found is { _placeholder: true } && found is not T && found.GetType().IsAssignableFrom(typeof(T)) && !typeof(T).IsAbstract)
            found = found.ReplaceWith(typeof(T));
        if (found is T typed) { found._placeholder = false; return typed; }
        if (found != null) throw new InvalidCastException($"Node '{path}' is a {found.GetType().Name}, not a {typeof(T).Name}.");
        return (T)(object)CreateAt(path, typeof(T));
    }

    /// <summary>
    /// True for a node created only on the way to a deeper one; a later lookup of it as a more
    /// derived type puts that type in its place, as the scene would have held it.
    /// </summary>
    private bool _placeholder;

    private Node ReplaceWith(Type type)
    {
        var parent = _parent!;
        var index = GetIndex();
        var replacement = (Node)Activator.CreateInstance(type)!;
        replacement._name = _name;
        replacement.Owner = Owner;
        replacement.UniqueNameInOwner = UniqueNameInOwner;
        var children = _children.ToArray();
        foreach (var child in children) RemoveChild(child);
        parent.RemoveChild(this);
        foreach (var child in children) replacement.AddChild(child);
        parent.AddChild(replacement);
        parent.MoveChild(replacement, index);
        Free();
        return replacement;
    }

    private Node? Resolve(string path)
    {
        if (path.Length == 0) return this;
        Node? node = this;
        if (path.StartsWith('/'))
        {
            node = _tree?.Root;
            path = path.TrimStart('/');
            if (node == null) return null;
            if (path == "root") return node;
            if (path.StartsWith("root/")) path = path[5..];
        }
        foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (node == null) return null;
            node = part switch
            {
                "." => node,
                ".." => node._parent,
                _ when part.StartsWith('%') => FindUnique(node, part[1..]),
                _ => node._children.FirstOrDefault(child => child.Name == part),
            };
        }
        return node;
    }

    private static Node? FindUnique(Node from, string name)
    {
        // Any descendant of the owner with the matching name is returned, whether or not
        // UniqueNameInOwner is set. Godot resolves %Name only to a node marked unique in that
        // owner.
        var owner = from.Owner ?? from;
        return owner.FindChildren(name, "", true, false).FirstOrDefault();
    }

    private Node CreateAt(string path, Type type)
    {
        if (typeof(Node).IsAssignableFrom(type) is false || type.IsAbstract)
            throw new InvalidOperationException($"Node not found: '{path}'.");
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        Node node = path.StartsWith('/') ? GetTree().Root : this;
        for (var i = 0; i < parts.Length; i++)
        {
            var part = parts[i];
            if (part == "root" && i == 0 && path.StartsWith('/')) continue;
            var next = part switch
            {
                "." => node,
                ".." => node._parent ?? throw new InvalidOperationException($"Node not found: '{path}'."),
                _ => part.StartsWith('%') ? FindUnique(node, part[1..]) : node._children.FirstOrDefault(child => child.Name == part),
            };
            if (next == null)
            {
                var createType = i == parts.Length - 1 ? type
                    : typeof(Control).IsAssignableFrom(type) ? typeof(Control)
                    : typeof(Node3D).IsAssignableFrom(type) ? typeof(Node3D) : typeof(Node);
                next = (Node)Activator.CreateInstance(createType)!;
                next._placeholder = i < parts.Length - 1;
                next.Name = part.TrimStart('%');
                if (part.StartsWith('%')) { next.UniqueNameInOwner = true; next.Owner = node.Owner ?? node; }
                node.AddChild(next);
            }
            node = next;
        }
        return node;
    }

    public NodePath GetPath()
    {
        // The path is built even for a node outside the tree, from the topmost ancestor's name.
        // Godot logs an error and returns an empty path in that case.
        var parts = new List<string>();
        for (Node? node = this; node != null; node = node._parent) parts.Add(node.Name);
        parts.Reverse();
        return "/" + string.Join('/', parts);
    }

    public NodePath GetPathTo(Node node, bool useUniquePath = false)
    {
        // The useUniquePath argument is ignored, so no %Name form is ever produced.
        var from = ((string)GetPath()).Split('/', StringSplitOptions.RemoveEmptyEntries);
        var to = ((string)node.GetPath()).Split('/', StringSplitOptions.RemoveEmptyEntries);
        var common = 0;
        while (common < from.Length && common < to.Length && from[common] == to[common]) common++;
        var parts = Enumerable.Repeat("..", from.Length - common).Concat(to.Skip(common));
        var result = string.Join('/', parts);
        return result.Length == 0 ? "." : result;
    }

    public void QueueFree()
    {
        if (QueuedForDeletion || !IsInstanceValid(this)) return;
        QueuedForDeletion = true;
        var tree = _tree ?? SceneTree.Current;
        if (tree != null) tree.QueueDelete(this);
        else Free();
    }

    internal override void Destroy()
    {
        if (!IsInstanceValid(this)) return;
        _parent?.RemoveChild(this);
        foreach (var child in _children.ToArray()) child.Destroy();
        _children.Clear();
        base.Destroy();
    }

    public void SetProcess(bool enable) => _processing = enable;
    public bool IsProcessing() => _processing ?? Overrides(nameof(_Process));
    public bool IsProcessingInput() => Overrides(nameof(_Input));
    public bool IsProcessingUnhandledInput() => Overrides(nameof(_UnhandledInput));

    private bool Overrides(string method)
    {
        var info = GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance);
        return info != null && info.DeclaringType != typeof(Node);
    }

    public bool CanProcess()
    {
        // The result is computed even when the node is outside the tree. Godot logs an error and
        // returns false there.
        for (Node? node = this; node != null; node = node._parent)
        {
            switch (node.ProcessMode)
            {
                case ProcessModeEnum.Disabled: return false;
                case ProcessModeEnum.Always: return true;
                case ProcessModeEnum.WhenPaused: return _tree?.Paused == true;
                case ProcessModeEnum.Pausable: return _tree?.Paused != true;
            }
        }
        return _tree?.Paused != true;
    }

    public Tween CreateTween()
    {
        var tween = new Tween(this);
        (_tree ?? SceneTree.Current)?.AddTween(tween);
        return tween;
    }

    private void PropagateEnter(SceneTree tree)
    {
        _tree = tree;
        _Notification((int)NotificationEnterTree);
        _EnterTree();
        TreeEntered?.Invoke();
        foreach (var child in _children.ToArray()) if (child._parent == this) child.PropagateEnter(tree);
    }

    private void PropagateReady()
    {
        foreach (var child in _children.ToArray()) if (child._parent == this && child._tree != null) child.PropagateReady();
        if (_readyDone || _tree == null) return;
        _readyDone = true;
        _Notification((int)NotificationReady);
        _Ready();
        Ready?.Invoke();
    }

    private void PropagateExit()
    {
        TreeExiting?.Invoke();
        foreach (var child in Enumerable.Reverse(_children.ToArray())) child.PropagateExit();
        _ExitTree();
        _Notification((int)NotificationExitTree);
        _tree?.NodeExited(this);
        _tree = null;
        TreeExited?.Invoke();
    }

    /// <summary>Runs the root's lifecycle when a tree takes it (stand-in host use).</summary>
    internal void EnterAsRoot(SceneTree tree)
    {
        PropagateEnter(tree);
        PropagateReady();
    }

    /// <summary>Takes the root out of the tree when the main loop ends (stand-in host use).</summary>
    internal void ExitAsRoot() => PropagateExit();

    internal IEnumerable<Node> SelfAndDescendants()
    {
        yield return this;
        foreach (var child in _children.ToArray())
            foreach (var node in child.SelfAndDescendants()) yield return node;
    }

    /// <summary>Engine-side per-frame work of built-in nodes (timers, players).</summary>
    internal virtual void InternalProcess(double delta) { }

    public override string ToString() => $"{Name}:<{GetType().Name}#{GetInstanceId()}>";

    public new class SignalName : GodotObject.SignalName
    {
    }
}
