/*
 * Exposes the running contraption to scripts as the `game` object and each part as an
 * OmniPartProxy, both through IPyProxy. TryGetAttr answers plain values directly and returns fresh
 * builtin functions for callable names, and TrySetAttr handles the few writable settings. Calls
 * with real effects go through Require, which compares the manager's current block permission with
 * the level needed. SnapshotVelocities fills m_lastVelocity and m_snapshotDt at the start of a
 * physics frame, and GetAcceleration (reached through a part's `accel`) differences against them,
 * so the snapshot must come first in each frame. Unity and game exceptions are mostly turned into
 * PyError or into neutral values such as zero vectors.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BlockPhysics;
using UnityEngine;
using Debug = UnityEngine.Debug;
namespace Innovation.OmniBlock
{
/// <summary>
/// `game` 对象：读/改世界。修改类的属性和方法有真实后果（改部件、给推力、改重力），所以都过权限闸门。
/// </summary>
public sealed class OmniGameApi : IPyProxy
{
/// <summary>
/// Supplies the current permission, the block's elapsed time and data dict, logging, toasts and the
/// anchor part.
/// </summary>
private readonly OmniBlockManager m_manager;
// part 的上一帧速度：用来算加速度。
private readonly System.Collections.Generic.Dictionary<int, Vector3> m_lastVelocity =
    new System.Collections.Generic.Dictionary<int, Vector3>();
/// <summary>
/// Acts as the divisor for acceleration and keeps 0.02 until the first snapshot.
/// </summary>
private float m_snapshotDt = 0.02f;
public OmniGameApi(OmniBlockManager manager)
{
    m_manager = manager;
}
public string ProxyName { get { return "game"; } }
/// <summary>
/// Relies on the OmniPermission ordering, so a higher level passes every lower check. A Control
/// block calling `game.tune`, which needs World, gets a runtime error that the script sees.
/// </summary>
public void Require(OmniPermission needed, string what)
{
    if (m_manager.CurrentPermission < needed)
    {
        throw PyError.Runtime("权限不足: '" + what + "' 需要 " + NameOf(needed) +
                              " 权限，当前方块是 " + NameOf(m_manager.CurrentPermission) + "（可在面板里升级）");
    }
}
/// <summary>
/// Any value that is neither Read nor Control is labelled as the world level.
/// </summary>
private static string NameOf(OmniPermission permission)
{
    switch (permission)
    {
        case OmniPermission.Read: return "只读";
        case OmniPermission.Control: return "控制";
        default: return "世界";
    }
}
/// <summary>物理帧开始时记一份速度快照，供加速度计算。</summary>
public void SnapshotVelocities(System.Collections.Generic.IReadOnlyList<BasePart> parts)
{
    // Clearing first means parts removed since the last frame have no stale entry, and
    // GetAcceleration then returns zero for them.
    m_lastVelocity.Clear();
    float dt = Time.deltaTime;
    // A zero or tiny delta falls back to 0.02, so the later division never divides by zero.
    m_snapshotDt = dt > 0.00001f ? dt : 0.02f;
    for (int i = 0; i < parts.Count; i++)
    {
        BasePart part = parts[i];
        // The Equals(null) check catches destroyed Unity objects, which compare equal to null even
        // though the reference is set.
        if (part == null || part.Equals(null)) continue;
        Rigidbody body = null;
        try { body = part.rigidbody; } catch (Exception) { /* 已被拆 */ }
        if (body != null) m_lastVelocity[part.GetInstanceID()] = body.velocity;
    }
}
/// <summary>
/// Uses a finite difference: (current velocity - snapshot velocity) / m_snapshotDt. For example, 2
/// m/s at the snapshot, 2.5 m/s now and dt 0.02 give 25 m/s². It returns a zero vector when there
/// is no body, no snapshot entry, or any exception.
/// </summary>
public PyVec3 GetAcceleration(BasePart part)
{
    try
    {
        var body = part.rigidbody;
        if (body == null) return new PyVec3();
        Vector3 previous;
        if (m_lastVelocity.TryGetValue(part.GetInstanceID(), out previous))
        {
            return OmniPartProxy.ToVec((body.velocity - previous) / m_snapshotDt);
        }
    }
    catch (Exception) { }
    return new PyVec3();
}
/// <summary>
/// A proxy that is not a part falls through to the same type error as a non-vector.
/// </summary>
public Vector3 PositionOf(PyValue value)
{
    if (value.Type == PyType.Proxy)
    {
        if (value.ProxyValue is OmniPartProxy part)
        {
            return part.Part.transform.position;
        }
    }
    if (value.Type == PyType.Vec3) return OmniPartProxy.ToUnity(value.VecValue);
    throw PyError.Type("需要部件或 vec3");
}
/// <summary>
/// Prefers the runtime part list and falls back to the full list only when the runtime one is null
/// or empty. It never returns null, so callers can loop without checks.
/// </summary>
private System.Collections.Generic.List<BasePart> CurrentParts()
{
    System.Collections.Generic.List<BasePart> parts = null;
    try
    {
        parts = INContraption.GetAllRuntimeParts();
        if (parts == null || parts.Count == 0) parts = INContraption.GetAllParts();
    }
    catch (Exception) { parts = null; }
    return parts ?? new System.Collections.Generic.List<BasePart>();
}
/// <summary>
/// Each call builds a new value, and callable names get a new builtin each time. Unknown names
/// return false so the caller can report a missing attribute.
/// </summary>
public bool TryGetAttr(string name, out PyValue value)
{
    switch (name)
    {
        case "state":
            value = PyValue.Str(ReadGameState());
            return true;
        case "running":
            // A game state of "Unknown" (service not ready) reads as not running.
            value = PyValue.Bool(ReadGameState() == "Running");
            return true;
        case "time":
            value = PyValue.Float(Time.time);
            return true;
        case "dt":
            value = PyValue.Float(Time.deltaTime);
            return true;
        case "frame":
            value = PyValue.Int(Time.frameCount);
            return true;
        case "elapsed":
            value = PyValue.Float(m_manager.CurrentBlockElapsed);
            return true;
        case "gravity":
            value = PyValue.Vec(OmniPartProxy.ToVec(Physics.gravity));
            return true;
        case "timescale":
            value = PyValue.Float(Time.timeScale);
            return true;
        case "data":
            // Hands out the same block data dict that `get` and `set` work on.
            value = m_manager.CurrentBlockData();
            return true;
        case "parts":
            // Destroyed parts are skipped, and each call wraps the remaining parts in new proxies.
            value = Fn("game.parts", 0, (a, k, s) =>
            {
                var list = new System.Collections.Generic.List<PyValue>();
                var all = CurrentParts();
                for (int i = 0; i < all.Count; i++)
                {
                    if (all[i] == null || all[i].Equals(null)) continue;
                    list.Add(PyValue.NewProxy(new OmniPartProxy(this, all[i])));
                }
                return PyValue.NewList(list);
            });
            return true;
        case "part":
            value = Fn("game.part", 1, (a, k, s) =>
            {
                // The script's id is cast to int and compared with the Unity instance ID. None is
                // returned when no live part matches.
                long id = a[0].AsInt();
                var all = CurrentParts();
                for (int i = 0; i < all.Count; i++)
                {
                    BasePart part = all[i];
                    if (part == null || part.Equals(null)) continue;
                    if (part.GetInstanceID() == (int)id) return PyValue.NewProxy(new OmniPartProxy(this, part));
                }
                return PyValue.None;
            });
            return true;
        case "find":
            value = Fn("game.find", 1, (a, k, s) =>
            {
                // The query is trimmed before matching, so ' Engine ' behaves like 'Engine'.
                string query = a[0].ToStr().Trim();
                var result = new System.Collections.Generic.List<PyValue>();
                var all = CurrentParts();
                for (int i = 0; i < all.Count; i++)
                {
                    BasePart part = all[i];
                    if (part == null || part.Equals(null)) continue;
                    if (MatchType(part, query)) result.Add(PyValue.NewProxy(new OmniPartProxy(this, part)));
                }
                return PyValue.NewList(result);
            });
            return true;
        case "me":
            value = m_manager.CurrentBlockAnchorProxy(this);
            return true;
        case "log":
            // Zero arguments are allowed; the arguments are joined with single spaces by JoinArgs.
            value = Fn("game.log", 0, (a, k, s) =>
            {
                m_manager.WriteLog(JoinArgs(a), OmniLogLevel.Info);
                return PyValue.None;
            });
            return true;
        case "warn":
            value = Fn("game.warn", 0, (a, k, s) =>
            {
                m_manager.WriteLog(JoinArgs(a), OmniLogLevel.Warn);
                return PyValue.None;
            });
            return true;
        case "toast":
            value = Fn("game.toast", 1, (a, k, s) =>
            {
                m_manager.Toast(a[0].ToStr());
                return PyValue.None;
            });
            return true;
        case "vec":
            value = Fn("game.vec", 3, (a, k, s) =>
                PyValue.Vec(new PyVec3(a[0].AsDouble(), a[1].AsDouble(), a[2].AsDouble())));
            return true;
        case "dist":
            // Either argument may be a part or a vec3, resolved through PositionOf.
            value = Fn("game.dist", 2, (a, k, s) =>
            {
                Vector3 p = PositionOf(a[0]);
                Vector3 q = PositionOf(a[1]);
                return PyValue.Float(Vector3.Distance(p, q));
            });
            return true;
        case "lerp":
            value = Fn("game.lerp", 3, (a, k, s) =>
            {
                PyVec3 x = AsVec(a[0]);
                PyVec3 y = AsVec(a[1]);
                double t = a[2].AsDouble();
                // t is not clamped, so the result can go beyond the endpoints: x=(0,0,0),
                // y=(10,0,0) and t=1.5 give (15,0,0).
                return PyValue.Vec(x + (y - x) * t);
            });
            return true;
        case "get":
            value = Fn("game.get", 1, (a, k, s) =>
            {
                // The second argument is an optional default; without it a missing key yields
                // None.
                PyValue data = m_manager.CurrentBlockData();
                PyKey key = PyKey.From(a[0]);
                if (data.DictValue.TryGetValue(key, out PyValue v)) return v;
                return a.Length >= 2 ? a[1] : PyValue.None;
            });
            return true;
        case "set":
            value = Fn("game.set", 2, (a, k, s) =>
            {
                // Overwrites any existing key and returns the stored value.
                m_manager.CurrentBlockData().DictValue[PyKey.From(a[0])] = a[1];
                return a[1];
            });
            return true;
        case "members":
            value = Fn("game.members", 1, (a, k, s) =>
            {
                // Reading member values needs World permission, checked before the part argument
                // is even converted.
                Require(OmniPermission.World, "读取成员参数");
                BasePart part = AsPart(a[0]);
                PyValue d = PyValue.NewDict();
                System.Collections.Generic.List<PartMemberTuner.Member> members = PartMemberTuner.Discover(part);
                for (int i = 0; i < members.Count; i++)
                {
                    try
                    {
                        string raw = PartMemberTuner.Read(members[i]);
                        // Keys are the member paths from Discover, and values are parsed by
                        // ParseScalar.
                        d.DictValue[PyKey.From(PyValue.Str(members[i].Path))] = ParseScalar(raw);
                    }
                    catch (Exception) { /* 单个成员读不到不影响其它 */ }
                }
                return d;
            });
            return true;
        case "member":
            value = Fn("game.member", 2, (a, k, s) =>
            {
                Require(OmniPermission.World, "读取成员参数");
                BasePart part = AsPart(a[0]);
                string wanted = a[1].AsStr();
                PartMemberTuner.Member member = FindMember(part, wanted);
                // A missing member gives None here, whereas `tune` raises a name error.
                if (member == null) return PyValue.None;
                return ParseScalar(PartMemberTuner.Read(member));
            });
            return true;
        case "tune":
            value = Fn("game.tune", 3, (a, k, s) =>
            {
                Require(OmniPermission.World, "修改成员参数");
                BasePart part = AsPart(a[0]);
                string wanted = a[1].AsStr();
                PartMemberTuner.Member member = FindMember(part, wanted);
                if (member == null) throw PyError.Name("部件上没有可调参数 '" + wanted + "'");
                // bool 按 "0"/"1"，其余按原字符串。
                string text = a[2].Type == PyType.Bool
                    ? (a[2].BoolValue ? "1" : "0")
                    : a[2].ToStr();
                // A false result from Write becomes a runtime error; on success the script gets
                // True.
                if (!PartMemberTuner.Write(member, text)) throw PyError.Runtime("写入参数失败: " + wanted);
                return PyValue.True;
            });
            return true;
        case "help":
            value = Fn("game.help", 0, (a, k, s) => PyValue.Str(HelpText()));
            return true;
        default:
            value = null;
            return false;
    }
}
/// <summary>
/// Gravity needs World permission but timescale only Control, and Require throws rather than
/// filling error. Any other name returns false with the writable names listed.
/// </summary>
public bool TrySetAttr(string name, PyValue value, out string error)
{
    switch (name)
    {
        case "gravity":
            Require(OmniPermission.World, "修改重力");
            PyVec3 g = AsVec(value);
            // Each axis is clamped on its own: (0, -500, 3) becomes (0, -200, 3).
            Physics.gravity = new Vector3(
                Mathf.Clamp((float)g.X, -200f, 200f),
                Mathf.Clamp((float)g.Y, -200f, 200f),
                Mathf.Clamp((float)g.Z, -200f, 200f));
            error = null;
            return true;
        case "timescale":
            Require(OmniPermission.Control, "修改时间缩放");
            // The range is 0.05 to 3, so assigning 0 gives 0.05.
            Time.timeScale = Mathf.Clamp((float)value.AsDouble(), 0.05f, 3.0f);
            error = null;
            return true;
        default:
            error = "game." + name + " 不可写（可写: gravity / timescale）";
            return false;
    }
}

/// <summary>
/// Returns "Unknown" when the core service is null or the call throws.
/// </summary>
private static string ReadGameState()
{
    try
    {
        if (BP.CoreService != null)
        {
            return BP.GetGameState().ToString();
        }
    }
    catch (Exception) { /* 服务未就绪 */ }
    return "Unknown";
}
/// <summary>`game.find` 的匹配：先按类型名全等（忽略大小写），其次按枚举整数，最后按类型名子串。</summary>
private static bool MatchType(BasePart part, string query)
{
    string typeName = part.Type.ToString();
    if (string.Equals(typeName, query, StringComparison.OrdinalIgnoreCase)) return true;
    int asInt;
    // A query that parses as an integer is decided only by the enum value, with no substring test
    // after it.
    if (int.TryParse(query, System.Globalization.NumberStyles.Integer,
                     System.Globalization.CultureInfo.InvariantCulture, out asInt))
    {
        return (int)part.Type == asInt;
    }
    // The case-insensitive substring test lets a partial type name match several types.
    return typeName.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
}
/// <summary>
/// Uses each argument's ToStr form; no arguments give an empty string.
/// </summary>
private static string JoinArgs(PyValue[] args)
{
    var sb = new System.Text.StringBuilder();
    for (int i = 0; i < args.Length; i++)
    {
        if (i > 0) sb.Append(' ');
        sb.Append(args[i].ToStr());
    }
    return sb.ToString();
}
/// <summary>
/// Only OmniPartProxy values are accepted; any other proxy or type raises a type error pointing to
/// the part getters.
/// </summary>
private BasePart AsPart(PyValue value)
{
    if (value.Type == PyType.Proxy)
    {
        if (value.ProxyValue is OmniPartProxy proxy) return proxy.Part;
    }
    throw PyError.Type("需要部件对象（用 game.parts() / game.find() 获取）");
}
private static PyVec3 AsVec(PyValue v)
{
    if (v.Type == PyType.Vec3) return v.VecValue;
    throw PyError.Type("需要 vec3 参数（用 game.vec(x, y, z) 构造）");
}
/// <summary>
/// Returns the first exact match in Discover order, otherwise the first member whose text after its
/// last colon equals path. For example, "power" finds a member with path "Engine:power" if no path
/// is exactly "power". Paths without a colon take part only in the exact pass.
/// </summary>
private static PartMemberTuner.Member FindMember(BasePart part, string path)
{
    // 先按整条路径精确匹配，其次匹配最后一个冒号之后的部分。
    System.Collections.Generic.List<PartMemberTuner.Member> members = PartMemberTuner.Discover(part);
    for (int i = 0; i < members.Count; i++)
    {
        if (string.Equals(members[i].Path, path, StringComparison.Ordinal)) return members[i];
    }
    for (int i = 0; i < members.Count; i++)
    {
        string candidate = members[i].Path;
        int colon = candidate.LastIndexOf(':');
        if (colon >= 0 && string.Equals(candidate.Substring(colon + 1), path, StringComparison.Ordinal))
        {
            return members[i];
        }
    }
    return null;
}
/// <summary>
/// The order matters: "1" and "0" become booleans before integer parsing, so a stored 1 reads back
/// as True. "2" gives Int, "0.5" gives Float, and anything else stays a string. Empty or null input
/// gives an empty string.
/// </summary>
private static PyValue ParseScalar(string raw)
{
    if (string.IsNullOrEmpty(raw)) return PyValue.Str(string.Empty);
    if (raw == "1" || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase)) return PyValue.True;
    if (raw == "0" || string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase)) return PyValue.False;
    long asInt;
    if (long.TryParse(raw, System.Globalization.NumberStyles.Integer,
                      System.Globalization.CultureInfo.InvariantCulture, out asInt)) return PyValue.Int(asInt);
    double asFloat;
    if (double.TryParse(raw, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out asFloat)) return PyValue.Float(asFloat);
    return PyValue.Str(raw);
}
/// <summary>
/// Only the minimum argument count is set per function; MaxArgs is -1 for every function built
/// here.
/// </summary>
private static PyValue Fn(string name, int minArgs, PyBuiltin fn)
{
    return PyValue.NewBuiltin(new PyBuiltinFunc { Name = name, MinArgs = minArgs, MaxArgs = -1, Fn = fn });
}
/// <summary>
/// Static, so it can be read without an instance; `game.help` returns the same text.
/// </summary>
public static string HelpText()
{
    return string.Join("\n", new[]
    {
        "=== 全知全能命令方块 · 游戏 API ===",
        "game.state / game.running / game.time / game.dt / game.frame / game.elapsed",
        "game.parts() -> [part]     game.part(id)     game.find('类型名')",
        "game.me                    本方块锚定的部件",
        "part 只读: id type tier index x y layer component pos euler fwd up right",
        "        vel ang_vel accel speed mass enabled has_toggle engine powered",
        "        engine_power power_use",
        "part 读写: enabled / vel / ang_vel / mass / engine_power / power_use",
        "part 方法: set_enabled(b) trigger() set_vel(v) set_ang_vel(v)",
        "        apply_force(v) apply_impulse(v) set_mass(f) set_engine_power(f)",
        "        set_power_use(f) distance_to(部件或vec3)",
        "game.log(...) game.warn(...) game.toast(text)",
        "game.vec(x,y,z) game.dist(a,b) game.lerp(a,b,t)",
        "game.gravity(读/写·世界) game.timescale(读/写·控制)",
        "game.data 字典  game.get(k[,d])  game.set(k,v)   —— 运行期方块记忆",
        "game.member(part,path) game.members(part) game.tune(part,path,v) —— 世界权限",
        "math.sin/cos/atan2/sqrt/floor/ceil/pi/... （import math）",
        "触发方式：每物理帧 / 每帧 / 启动时 / 每N物理帧 / 点击触发 / 手动",
        "  运行中点击命令方块部件 = 立刻按键执行一次（任何触发方式都有效）。",
        "Python 子集: if/for/while/def(默认参数,*args)/切片/字典/列表·字典·字符串方法；",
        "        不支持 class/lambda/推导式/try/with/yield/del/global；无 f-string，请用 '..'.format() 或 + 拼接。",
        "配额: 每次触发 ≤250k 步 / ≤60ms / 嵌套≤64；超限自动中止并在面板报错。",
    });
}
}
/// <summary>`game.part(...)` 返回的部件句柄：只读属性断面 + 受控的状态修改 + 方法。</summary>
public sealed class OmniPartProxy : IPyProxy
{
private readonly OmniGameApi m_api;
/// <summary>
/// The part can be destroyed after this proxy is made, which is why accesses check Alive.
/// </summary>
private readonly BasePart m_part;
public OmniPartProxy(OmniGameApi api, BasePart part)
{
    m_api = api;
    m_part = part;
}
public BasePart Part { get { return m_part; } }
/// <summary>
/// Falls back to plain "part" if reading the type or coordinates throws.
/// </summary>
public string ProxyName
{
    get
    {
        try { return "part " + m_part.Type + "(" + m_part.CoordX + "," + m_part.CoordY + ")"; }
        catch (Exception) { return "part"; }
    }
}
private bool Alive { get { return m_part != null && !m_part.Equals(null); } }
/// <summary>
/// Null for a dead part or when reading the rigidbody throws, so callers only need a null check.
/// </summary>
private Rigidbody Body
{
    get
    {
        try { return Alive ? m_part.rigidbody : null; }
        catch (Exception) { return null; }
    }
}
private void RequireAlive()
{
    if (!Alive) throw PyError.Runtime("部件已不存在（可能已被拆除或关卡已重置）");
}
private void RequireControl()
{
    m_api.Require(OmniPermission.Control, "修改部件状态");
}
/// <summary>
/// RequireAlive runs before any name is resolved. Reads need no permission, while method names
/// return bound functions that check Control only when called. PyErrors pass through, and any other
/// exception is wrapped with the attribute name.
/// </summary>
public bool TryGetAttr(string name, out PyValue value)
{
    try
    {
        RequireAlive();
        switch (name)
        {
            case "id": value = PyValue.Int(m_part.GetInstanceID()); return true;
            case "type": value = PyValue.Str(m_part.Type.ToString()); return true;
            case "tier": value = PyValue.Str(m_part.Tier.ToString()); return true;
            case "index": value = PyValue.Int(m_part.Index); return true;
            case "x": value = PyValue.Int(m_part.CoordX); return true;
            case "y": value = PyValue.Int(m_part.CoordY); return true;
            case "layer": value = PyValue.Int(m_part.LayerIndex); return true;
            case "component": value = PyValue.Int(m_part.ConnectedComponent); return true;
            case "pos": value = PyValue.Vec(ToVec(m_part.transform.position)); return true;
            case "euler": value = PyValue.Vec(ToVec(m_part.transform.eulerAngles)); return true;
            case "fwd": value = PyValue.Vec(ToVec(m_part.transform.forward)); return true;
            case "up": value = PyValue.Vec(ToVec(m_part.transform.up)); return true;
            case "right": value = PyValue.Vec(ToVec(m_part.transform.right)); return true;
            case "vel":
            {
                Rigidbody body = Body;
                // A part without a body reports a zero vector instead of an error, as do ang_vel
                // and speed.
                value = body != null ? PyValue.Vec(ToVec(body.velocity)) : PyValue.Vec(new PyVec3());
                return true;
            }
            case "ang_vel":
            {
                Rigidbody body = Body;
                value = body != null ? PyValue.Vec(ToVec(body.angularVelocity)) : PyValue.Vec(new PyVec3());
                return true;
            }
            case "accel":
                value = PyValue.Vec(m_api.GetAcceleration(m_part));
                return true;
            case "speed":
            {
                Rigidbody body = Body;
                value = PyValue.Float(body != null ? body.velocity.magnitude : 0.0);
                return true;
            }
            case "mass":
            {
                Rigidbody body = Body;
                // Without a body, the part's own stored mass is reported.
                value = PyValue.Float(body != null ? body.mass : m_part.m_mass);
                return true;
            }
            case "enabled":
                bool enabled = false;
                // A throwing IsEnabled reads as disabled.
                try { enabled = m_part.IsEnabled(); }
                catch (Exception) { }
                value = PyValue.Bool(enabled);
                return true;
            case "has_toggle":
                // True if the part either has an on/off toggle or can be enabled.
                value = PyValue.Bool(m_part.HasOnOffToggle() || m_part.CanBeEnabled());
                return true;
            case "engine":
                value = PyValue.Bool(m_part.IsEngine());
                return true;
            case "powered":
                value = PyValue.Bool(m_part.IsPowered());
                return true;
            case "engine_power":
                value = PyValue.Float(m_part.EnginePower);
                return true;
            case "power_use":
                value = PyValue.Float(m_part.PowerConsumption);
                return true;
            // ---- 方法（返回绑定函数） ----
            case "set_enabled":
                value = BindMethod(name, (a, k, s) =>
                {
                    RequireControl();
                    // Uses the script's truthiness and returns the state that was set.
                    bool on = a.Length > 0 && a[0].Truthy();
                    m_part.SetEnabled(on);
                    return PyValue.Bool(on);
                }, 1);
                return true;
            case "trigger":
                value = BindMethod(name, (a, k, s) =>
                {
                    RequireControl();
                    m_part.ProcessTouch();
                    return PyValue.None;
                }, 0);
                return true;
            case "set_vel":
                value = BindMethod(name, (a, k, s) =>
                {
                    RequireControl();
                    Rigidbody body = Body;
                    if (body == null) throw PyError.Runtime("该部件没有刚体");
                    body.velocity = ToUnity(AsVec(a[0]));
                    return PyValue.None;
                }, 1);
                return true;
            case "set_ang_vel":
                value = BindMethod(name, (a, k, s) =>
                {
                    RequireControl();
                    Rigidbody body = Body;
                    if (body == null) throw PyError.Runtime("该部件没有刚体");
                    body.angularVelocity = ToUnity(AsVec(a[0]));
                    return PyValue.None;
                }, 1);
                return true;
            case "apply_force":
                value = BindMethod(name, (a, k, s) =>
                {
                    RequireControl();
                    Rigidbody body = Body;
                    if (body == null) throw PyError.Runtime("该部件没有刚体");
                    // AddForce with the default mode applies a continuous force over the step,
                    // while apply_impulse below uses ForceMode.Impulse for an instant change of
                    // momentum.
                    body.AddForce(ToUnity(AsVec(a[0])));
                    return PyValue.None;
                }, 1);
                return true;
            case "apply_impulse":
                value = BindMethod(name, (a, k, s) =>
                {
                    RequireControl();
                    Rigidbody body = Body;
                    if (body == null) throw PyError.Runtime("该部件没有刚体");
                    body.AddForce(ToUnity(AsVec(a[0])), ForceMode.Impulse);
                    return PyValue.None;
                }, 1);
                return true;
            case "set_mass":
                value = BindMethod(name, (a, k, s) =>
                {
                    RequireControl();
                    // Clamped to 0.01 to 10000, so 0 becomes 0.01. Both the body and m_mass are
                    // written, so `mass` reads back the same value with or without a body.
                    float mass = Mathf.Clamp((float)a[0].AsDouble(), 0.01f, 10000f);
                    Rigidbody body = Body;
                    if (body != null) body.mass = mass;
                    m_part.m_mass = mass;
                    return PyValue.None;
                }, 1);
                return true;
            case "set_engine_power":
                value = BindMethod(name, (a, k, s) =>
                {
                    RequireControl();
                    // Negative values are raised to 0; set_power_use does the same.
                    m_part.EnginePower = Mathf.Max(0f, (float)a[0].AsDouble());
                    return PyValue.None;
                }, 1);
                return true;
            case "set_power_use":
                value = BindMethod(name, (a, k, s) =>
                {
                    RequireControl();
                    m_part.PowerConsumption = Mathf.Max(0f, (float)a[0].AsDouble());
                    return PyValue.None;
                }, 1);
                return true;
            case "distance_to":
                value = BindMethod(name, (a, k, s) =>
                {
                    // Checked again because the bound function may be called after the part has
                    // been removed.
                    RequireAlive();
                    Vector3 here = m_part.transform.position;
                    Vector3 there = m_api.PositionOf(a[0]);
                    return PyValue.Float(Vector3.Distance(here, there));
                }, 1);
                return true;
            default:
                value = null;
                return false;
        }
    }
    catch (PyError) { throw; }
    catch (Exception e)
    {
        throw PyError.Runtime("读取部件属性 '" + name + "' 失败: " + e.Message);
    }
}
/// <summary>
/// Unlike the getter, failures become an error string and a false result instead of an exception.
/// This includes permission failures from RequireControl, which are caught as PyError. "velocity"
/// is accepted as an alias of "vel".
/// </summary>
public bool TrySetAttr(string name, PyValue value, out string error)
{
    try
    {
        RequireAlive();
        switch (name)
        {
            case "enabled":
                RequireControl();
                m_part.SetEnabled(value.Truthy());
                error = null;
                return true;
            case "vel": case "velocity":
                RequireControl();
                Rigidbody body = Body;
                // A part without a body refuses velocity writes, but a mass write still updates
                // the stored mass.
                if (body == null) { error = "该部件没有刚体"; return false; }
                body.velocity = ToUnity(AsVec(value));
                error = null;
                return true;
            case "ang_vel":
                RequireControl();
                Rigidbody body2 = Body;
                if (body2 == null) { error = "该部件没有刚体"; return false; }
                body2.angularVelocity = ToUnity(AsVec(value));
                error = null;
                return true;
            case "mass":
                RequireControl();
                float mass = Mathf.Clamp((float)value.AsDouble(), 0.01f, 10000f);
                Rigidbody body3 = Body;
                if (body3 != null) body3.mass = mass;
                m_part.m_mass = mass;
                error = null;
                return true;
            case "engine_power":
                RequireControl();
                m_part.EnginePower = Mathf.Max(0f, (float)value.AsDouble());
                error = null;
                return true;
            case "power_use":
                RequireControl();
                m_part.PowerConsumption = Mathf.Max(0f, (float)value.AsDouble());
                error = null;
                return true;
            default:
                // pos/id/type 等其余字段只读，明确拒绝。
                error = "部件属性 '" + name + "' 不可写（可写: enabled / vel / ang_vel / mass / engine_power / power_use）";
                return false;
        }
    }
    catch (PyError e) { error = e.Message; return false; }
    catch (Exception e) { error = "设置部件属性 '" + name + "' 失败: " + e.Message; return false; }
}
/// <summary>
/// The name gets a "part." prefix for messages, and the lambda keeps this proxy's part.
/// </summary>
private PyValue BindMethod(string name, PyBuiltin fn, int minArgs)
{
    return PyValue.NewBuiltin(new PyBuiltinFunc
    {
        Name = "part." + name, MinArgs = minArgs, MaxArgs = -1, Fn = fn
    });
}
private static PyVec3 AsVec(PyValue v)
{
    if (v.Type == PyType.Vec3) return v.VecValue;
    throw PyError.Type("需要 vec3 参数（用 game.vec(x, y, z) 构造）");
}
internal static PyVec3 ToVec(Vector3 v) { return new PyVec3(v.x, v.y, v.z); }
/// <summary>
/// Doubles are narrowed to float, so very large or very precise script values lose precision.
/// </summary>
internal static Vector3 ToUnity(PyVec3 v) { return new Vector3((float)v.X, (float)v.Y, (float)v.Z); }
}
}
