// Stand-in for the game's network package: a real byte buffer that reads back what was written, and the packing of RPC arguments.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using UnityEngine;

public partial class ZPackage
{
    MemoryStream m_stream = new MemoryStream();
    BinaryWriter m_writer;
    BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64 ?? "")) { }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(Vector3 v)
    {
        m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z);
    }
    public void Write(Quaternion q)
    {
        m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w);
    }
    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    // Reading past the end throws, as the callers expect of a shorter (older) package.
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray()
    {
        int length = m_reader.ReadInt32();
        byte[] data = m_reader.ReadBytes(length);
        // BinaryReader.ReadBytes returns a shorter array at the end of the stream instead of
        // throwing, so this check turns a truncated array into an EndOfStreamException. The game's
        // ReadByteArray returns the result of ReadBytes unchecked.
        if (data.Length != length) throw new EndOfStreamException();
        return data;
    }
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());

    public byte[] GetArray() => m_stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public void Clear()
    {
        m_stream.SetLength(0);
        m_stream.Position = 0;
    }
}

// RPC arguments in a package: each one tagged with its type, so a handler that expects another type fails loudly.
internal static class RpcArgs
{
    enum Tag : byte { Int = 1, UInt, Long, ULong, Float, Double, Bool, Byte, String, Bytes, Package, Vector3, Quaternion, ZDOID, HitData, StringArray }

    static readonly Dictionary<Type, Tag> tags = new Dictionary<Type, Tag>
    {
        [typeof(int)] = Tag.Int, [typeof(uint)] = Tag.UInt, [typeof(long)] = Tag.Long, [typeof(ulong)] = Tag.ULong,
        [typeof(float)] = Tag.Float, [typeof(double)] = Tag.Double, [typeof(bool)] = Tag.Bool, [typeof(byte)] = Tag.Byte,
        [typeof(string)] = Tag.String, [typeof(byte[])] = Tag.Bytes, [typeof(ZPackage)] = Tag.Package,
        [typeof(Vector3)] = Tag.Vector3, [typeof(Quaternion)] = Tag.Quaternion, [typeof(ZDOID)] = Tag.ZDOID,
        [typeof(HitData)] = Tag.HitData, [typeof(string[])] = Tag.StringArray,
    };

    /// <summary>
    /// Writes the argument count, then a type tag before each value, so a handler whose parameter
    /// count or types differ throws in Unpack. The game writes only the bare values and the handler
    /// reads them by its own parameter types, so the same mismatch is misread there rather than
    /// reported.
    /// </summary>
    internal static ZPackage Pack(string method, object[] args)
    {
        args = args ?? Array.Empty<object>();
        var pkg = new ZPackage();
        pkg.Write(args.Length);
        for (int i = 0; i < args.Length; i++)
        {
            object arg = args[i];
            if (arg == null) throw new ArgumentException($"RPC {method}: argument {i + 1} is null");
            if (!tags.TryGetValue(arg.GetType(), out Tag tag)) throw new ArgumentException($"RPC {method}: argument {i + 1} of type {arg.GetType().Name} cannot be sent");
            pkg.Write((byte)tag);
            switch (arg)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case ulong v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case byte v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case HitData v: v.Serialize(pkg); break;
                case string[] v:
                    pkg.Write(v.Length);
                    foreach (string s in v) pkg.Write(s);
                    break;
            }
        }
        return pkg;
    }

    internal static object[] Unpack(string method, ZPackage pkg, Type[] types)
    {
        int count = pkg.ReadInt();
        if (count != types.Length) throw new InvalidOperationException($"RPC {method}: {count} arguments sent, the handler takes {types.Length}");
        var result = new object[count];
        for (int i = 0; i < count; i++)
        {
            var tag = (Tag)pkg.ReadByte();
            if (!tags.TryGetValue(types[i], out Tag expected) || expected != tag)
                throw new InvalidOperationException($"RPC {method}: argument {i + 1} was sent as {tag}, the handler expects {types[i].Name}");
            switch (tag)
            {
                case Tag.Int: result[i] = pkg.ReadInt(); break;
                case Tag.UInt: result[i] = pkg.ReadUInt(); break;
                case Tag.Long: result[i] = pkg.ReadLong(); break;
                case Tag.ULong: result[i] = pkg.ReadULong(); break;
                case Tag.Float: result[i] = pkg.ReadSingle(); break;
                case Tag.Double: result[i] = pkg.ReadDouble(); break;
                case Tag.Bool: result[i] = pkg.ReadBool(); break;
                case Tag.Byte: result[i] = pkg.ReadByte(); break;
                case Tag.String: result[i] = pkg.ReadString(); break;
                case Tag.Bytes: result[i] = pkg.ReadByteArray(); break;
                case Tag.Package: result[i] = pkg.ReadPackage(); break;
                case Tag.Vector3: result[i] = pkg.ReadVector3(); break;
                case Tag.Quaternion: result[i] = pkg.ReadQuaternion(); break;
                case Tag.ZDOID: result[i] = pkg.ReadZDOID(); break;
                case Tag.HitData:
                    var hit = new HitData();
                    hit.Deserialize(pkg);
                    result[i] = hit;
                    break;
                case Tag.StringArray:
                    var array = new string[pkg.ReadInt()];
                    for (int j = 0; j < array.Length; j++) array[j] = pkg.ReadString();
                    result[i] = array;
                    break;
            }
        }
        return result;
    }
}

// A registered RPC handler: its first parameter is the caller (a ZRpc or a sender id), then the typed arguments.
internal sealed class RpcMethod
{
    readonly Delegate call;
    readonly Type[] types;

    internal RpcMethod(Delegate call, params Type[] types)
    {
        this.call = call ?? throw new ArgumentNullException(nameof(call));
        this.types = types;
    }

    internal void Invoke(string method, object first, ZPackage args)
    {
        object[] values = RpcArgs.Unpack(method, args, types);
        try
        {
            call.DynamicInvoke(new[] { first }.Concat(values).ToArray());
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}
