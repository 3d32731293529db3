using Jint;
using Jint.Native;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;
using Pkcs11;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace JsEngine
{
  /// <summary>
  /// Wraps one loaded PKCS#11 module for scripts. Every C_ method mirrors the PKCS#11 call of the
  /// same name. Failure is reported as a numeric status in the return value or the Rv field, with 0
  /// meaning success. Byte data goes in and comes out as base64 strings. C_Initialize must run
  /// before anything else, and C_Finalize releases the module.
  /// </summary>
  public class Pkcs11Context : IDisposable
  {
    #region Private variables

    /// <summary>
    /// Holds the slots from the last listing. GetSlot refreshes it on a miss, C_GetSlotList
    /// overwrites it and C_Finalize empties it, as its slots belong to the released module.
    /// </summary>
    private List<ISlot> slots = new List<ISlot>();
    /// <summary>
    /// Maps each open session to the handle the module assigned. A handle that isn't in this
    /// dictionary is rejected with 0xB3 before the module is touched.
    /// </summary>
    private Dictionary<ulong, ISession> sessions = new Dictionary<ulong, ISession>();
    /// <summary>
    /// Holds per-session state between an Init call and its Final: the mechanism and the key
    /// handle. The module itself is only called by the single-step operation. A session has at most
    /// one pending encryption; the matching Final call removes the entry, as does C_OpenSession
    /// when the module hands out the handle again.
    /// </summary>
    private readonly Dictionary<ulong, (IMechanism, ulong)> encrypts = new Dictionary<ulong, (IMechanism, ulong)>();
    private readonly Dictionary<ulong, (IMechanism, ulong)> decrypts = new Dictionary<ulong, (IMechanism, ulong)>();
    /// <summary>
    /// Digests need no key, so only the mechanism is kept.
    /// </summary>
    private readonly Dictionary<ulong, IMechanism> digests = new Dictionary<ulong, IMechanism>();
    private readonly Dictionary<ulong, (IMechanism, ulong)> signs = new Dictionary<ulong, (IMechanism, ulong)>();
    private readonly Dictionary<ulong, (IMechanism, ulong)> verifications = new Dictionary<ulong, (IMechanism, ulong)>();
    private readonly IObjectHandleFactory objectHandleFactory = new ObjectHandleFactory();
    /// <summary>
    /// Both are set in C_Initialize and both cleared in C_Finalize; the guards test either one.
    /// </summary>
    private Pkcs11Extended pkcs;
    private IPkcs11Library p11lib;
    private bool disposedValue;

    #endregion Private variables

    #region Private functions

    /// <summary>
    /// Get a named slot from id
    /// </summary>
    /// <param name="slotId"></param>
    /// <returns>slot</returns>
    protected ISlot GetSlot(ulong slotId)
    {
      // Looks in the cached list first. On a miss, the cache is replaced with every slot, token
      // present or not. An id that the last C_GetSlotList(true) left out is therefore still found.
      // Returns null when the id is unknown even after the refresh, and callers turn that into
      // 0x3.
      var slot = slots.FirstOrDefault(sl => sl.SlotId == slotId);
      if (slot is null)
      {
        slots = p11lib.GetSlotList(SlotsType.WithOrWithoutTokenPresent);
        slot = slots.FirstOrDefault(sl => sl.SlotId == slotId);
      }
      return slot;
    }

    /// <summary>
    /// Builds PKCS#11 attributes from a JS array of { type, value, base64 } objects. A number value
    /// becomes an unsigned integer attribute. A JS number arrives as double and the cast drops any
    /// fraction, so 2.9 becomes 2. A boolean becomes a CK_BBOOL attribute, and a string becomes
    /// bytes or UTF-8 text depending on base64. Every object needs a value member, because reading
    /// a missing one throws before any branch is chosen. An empty array gives an empty list.
    /// </summary>
    protected List<IObjectAttribute> AttributesFromTemplate(JsValue template, bool emptyIsOk = false)
    {
      List<IObjectAttribute> La = new List<IObjectAttribute>();

      dynamic T = template.ToObject();

      IObjectAttributeFactory oaf = new ObjectAttributeFactory();
      foreach (dynamic t in T)
      {
        // A script array of such objects, e.g. a wrap template, becomes a nested attribute list.
        if (t.value is object[] && ((object[])t.value).All(v => v is System.Dynamic.ExpandoObject))
        {
          var List = new List<IObjectAttribute>();
          foreach (var v in t.value)
          {
            List.AddRange(AttributesFromTemplate(JsValue.FromObject(ExtraJsFunctions.Current, new[] { v })));
          }

          La.Add(oaf.Create((ulong)t.type, List));
        }
        else
        {
          ulong type = (ulong)t.type;

          if (t.value is double)
          {
            La.Add(oaf.Create(type, (ulong)t.value));
          }
          else if (t.value is bool)
          {
            La.Add(oaf.Create(type, (bool)t.value));
          }
          else if (t.value is string)
          {
            // Only base64: false gives a UTF-8 text attribute. When the base64 member is missing,
            // or isn't a boolean, evaluating !t.base64 throws a binder exception and the catch
            // decodes the string as base64. So base64 is the default. Text that isn't valid base64
            // makes the decode throw, and that exception leaves this method.
            try
            {
              if (!t.base64)
              {
                La.Add(oaf.Create(type, (string)t.value));
              }
              else
              {
                La.Add(oaf.Create(type, ConvertUtils.Base64StringToBytes(t.value)));
              }
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
              La.Add(oaf.Create(type, ConvertUtils.Base64StringToBytes(t.value)));
            }
          }
          else
          {
            // Any other value is handed to the factory as it is. A value that no Create overload
            // accepts, such as null, throws a binder exception. With emptyIsOk the attribute is
            // then kept with no value; otherwise it is left out without notice.
            try
            {
              La.Add(oaf.Create(type, t.value));
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
              // C_GetAttributeValue passes true because it only needs the types, so { type: t,
              // value: null } is a valid request entry.
              if (emptyIsOk)
              {
                La.Add(oaf.Create(type));
              }
            }
          }
        }
      }
      return La;
    }

    /// <summary>
    /// Builds a mechanism from a { type, value } object. When value is present it is base64
    /// parameter bytes. When the member is missing, reading it throws a binder exception and the
    /// mechanism is created without parameters, the same as value: null. A value that isn't a
    /// string also fails to bind and likewise gives a mechanism with no parameters. For example, {
    /// type: t } gives mechanism t with no parameter.
    /// </summary>
    protected IMechanism MechanismFromTemplate(JsValue template)
    {
      dynamic T = template.ToObject();

      ulong type = (ulong)T.type;
      IMechanismFactory mf = new MechanismFactory();
      try
      {
        return T.value != null
          ? mf.Create(type, ConvertUtils.Base64StringToBytes(T.value))
          : mf.Create(type);
      }
      catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
      {
        return mf.Create(type);
      }
    }

    #endregion Private functions

    #region PKCS#11 functions

    /// <summary>
    /// Values holds one base64 string per requested attribute, in request order, and is null
    /// whenever Rv is not 0.
    /// </summary>
    public struct AttributeValueResult
    {
      public uint Rv;
      public string[] Values;
    }

    /// <summary>
    /// Reads attribute values of an object. The template is either an array of attribute type
    /// numbers or an array of { type, value } objects, of which only the types are used. The array
    /// must have at least one element, because its first element decides which form is read.
    /// </summary>
    protected AttributeValueResult C_GetAttributeValue(ulong session, ulong objectId, JsValue template)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session, objectId, template?.ToString() });
      if (pkcs is null)
      {
        return ExtraJsFunctions.LogExit(new AttributeValueResult { Rv = 0x190 }, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit(new AttributeValueResult { Rv = 0xB3 }, ExtraJsFunctions.MyName()); //wrong
      }
      if (!template.IsArray())
      {
        return ExtraJsFunctions.LogExit(new AttributeValueResult { Rv = 0x7 }, ExtraJsFunctions.MyName()); //args failed
      }
      try
      {
        ISession s = sessions[session];

        // An object as the first element selects the object form. Otherwise every element must be
        // a number, which is cast to CKA.
        if (((dynamic)template.ToObject())[0] is System.Dynamic.ExpandoObject)
        {
          List<ulong> attributes = AttributesFromTemplate(template, true).Select(attribute => attribute.Type).ToList();

          // Every value, whatever its type, comes back as the base64 of its raw bytes, in request
          // order. For example, a CK_BBOOL true is the single byte 0x01, returned as "AQ==".
          return ExtraJsFunctions.LogExit(
            new AttributeValueResult
            {
              Rv = 0x0,
              Values = s.GetAttributeValue(objectHandleFactory.Create(objectId), attributes).Select(oa => Convert.ToBase64String(oa.GetValueAsByteArray())).ToArray()
            },
            ExtraJsFunctions.MyName()
          );
        }

        List<CKA> CKA_attributes = new List<CKA>();

        // Each element arrives as a double; the cast to the enum drops any fraction.
        foreach (dynamic d in (object[])template.ToObject()) { CKA_attributes.Add((CKA)d); }

        return ExtraJsFunctions.LogExit(
          new AttributeValueResult
          {
            Rv = 0x0,
            Values = s.GetAttributeValue(objectHandleFactory.Create(objectId), CKA_attributes).Select(oa => Convert.ToBase64String(oa.GetValueAsByteArray())).ToArray()
          },
          ExtraJsFunctions.MyName()
        );

      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_GetAttributeValue({session}, {objectId}, {template.ToString()}) failed", e);
        return ExtraJsFunctions.LogExit(
          new AttributeValueResult
          {
            Rv = (uint)e.RV,
          },
          ExtraJsFunctions.MyName()
        );
      }
    }

    /// <summary>
    /// The template is an array of { type, value, base64 } objects as read by
    /// AttributesFromTemplate. A template that fails to convert is reported as 0x7 instead of being
    /// thrown. Entries whose value fits no attribute type are dropped before the call.
    /// </summary>
    protected /*CK_RV*/uint C_SetAttributeValue(/*CK_SESSION_HANDLE*/ulong session, /*CK_OBJECT_HANDLE*/ulong objectId, /*CK_ATTRIBUTES jsValue*/JsValue template)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session, objectId, template?.ToString() });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit((/*CK_RV*/uint)0x190, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((/*CK_RV*/uint)0xB3, ExtraJsFunctions.MyName()); //wrong
      }
      if (!template.IsArray())
      {
        return ExtraJsFunctions.LogExit((/*CK_RV*/uint)0x7, ExtraJsFunctions.MyName()); //args failed
      }
      try
      {
        List<IObjectAttribute> attr_template;
        try
        {
          attr_template = AttributesFromTemplate(template);
        }
        catch (Exception ex)
        {
          Logger.Log.Error("C_SetAttributeValue(): Error converting parameters", ex);
          return ExtraJsFunctions.LogExit((/*CK_RV*/uint)0x7, ExtraJsFunctions.MyName()); //args failed
        }

        ISession s = sessions[session];

        IObjectHandleFactory ohf = new ObjectHandleFactory();

        s.SetAttributeValue(ohf.Create(objectId), attr_template);

        return ExtraJsFunctions.LogExit((/*CK_RV*/uint)0x0, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_SetAttributeValue({session}, {objectId}, {template.ToString()}) failed", e);
        return ExtraJsFunctions.LogExit((/*CK_RV*/uint)e.RV, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// Start a search for token and session objects that match a template
    /// </summary>
    /// <param name="session">Session where the search is performed</param>
    /// <param name="template">Search template (array of attributes)</param>
    /// <returns>Command result</returns>
    protected /*CK_RV*/uint C_FindObjectsInit(/*CK_SESSION_HANDLE*/ulong session, /*CK_ATTRIBUTE[] jsValue*/JsValue template)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session, template?.ToString() });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit((/*CK_RV*/uint)0x190, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((/*CK_RV*/uint)0xB3, ExtraJsFunctions.MyName()); //wrong
      }
      if (!template.IsArray())
      {
        return ExtraJsFunctions.LogExit((/*CK_RV*/uint)0x7, ExtraJsFunctions.MyName()); //args failed
      }
      ISession s = sessions[session];

      try
      {
        List<IObjectAttribute> attr_template;
        try
        {
          attr_template = AttributesFromTemplate(template);
        }
        catch (Exception ex)
        {
          Logger.Log.Error("Error converting parameters", ex);
          return ExtraJsFunctions.LogExit((/*CK_RV*/uint)0x7, ExtraJsFunctions.MyName()); //args failed
        }

        // Starts a search whose state is held by the module, not by this class. Scripts follow
        // with C_FindObjects, possibly repeated, and end with C_FindObjectsFinal before starting
        // another search on the same session.
        s.FindObjectsInit(attr_template);

        return ExtraJsFunctions.LogExit((/*CK_RV*/uint)0x0, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_FindObjectsInit({session}, {template.ToString()}) failed", e);
        return ExtraJsFunctions.LogExit((/*CK_RV*/uint)e.RV, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// On success Count equals Objects.Length. On failure Count is 0 and Objects stays null.
    /// C_GenerateKeyPair reuses this shape for its two handles.
    /// </summary>
    public struct FindResults
    {
      public uint Rv;
      public /*CK_OBJECT_HANDLE[]*/ulong[] Objects;
      public /*CK_ULONG*/ulong Count;
    }

    /// <summary>
    /// Finds objects
    /// </summary>
    /// <param name="session">Session where the search is performed</param>
    /// <param name="count">Max number of answers</param>
    /// <returns>Command result + found objects + number of found objects</returns>
    protected FindResults C_FindObjects(/*CK_SESSION_HANDLE*/ulong session, /*CK_ULONG*/int count)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session, count });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit(new FindResults { Rv = 0x190, Count = 0 }, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit(new FindResults { Rv = 0xB3, Count = 0 }, ExtraJsFunctions.MyName()); //wrong
      }
      ISession s = sessions[session];

      try
      {
        // Returns at most count handles. Calling again continues the same search, and an empty
        // result means no more matches.
        List<IObjectHandle> objectIds = s.FindObjects(count);

        return ExtraJsFunctions.LogExit(
          new FindResults
          {
            Rv = 0x0,
            Objects = objectIds.Select(o => o.ObjectId).ToArray(),
            Count = (ulong)objectIds.Count,
          },
          ExtraJsFunctions.MyName()
        );

      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_FindObjects({session}, {count}) failed", e);
        return ExtraJsFunctions.LogExit(
          new FindResults
          {
            Rv = (uint)e.RV,
            Count = 0,
          },
          ExtraJsFunctions.MyName()
        );
      }
    }

    /// <summary>
    /// Finishes the search
    /// </summary>
    /// <param name="session">Seesion where the search has been performed</param>
    /// <returns></returns>
    protected /*CK_RV*/uint C_FindObjectsFinal(/*CK_SESSION_HANDLE*/ulong session)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit((uint)0x190, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0xB3, ExtraJsFunctions.MyName()); //wrong
      }
      try
      {
        // Ends the search started by C_FindObjectsInit on this session.
        sessions[session].FindObjectsFinal();

        return ExtraJsFunctions.LogExit((uint)0x0, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_FindObjectsFinal({session}) failed", e);
        return ExtraJsFunctions.LogExit((uint)e.RV, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// Data is base64 on success and null on failure.
    /// </summary>
    public struct DataResult
    {
      public uint Rv;
      public string Data;
    }

    /// <summary>
    /// Generates random data
    /// </summary>
    /// <param name="session">Session in use</param>
    /// <param name="length">Length of the random sequence</param>
    /// <returns>Command execution + random sequence </returns>
    protected DataResult C_GenerateRandom(/*CK_SESSION_HANDLE*/ulong session, /*CK_ULONG*/ulong length)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session, length });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit(new DataResult { Rv = 0x190 }, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit(new DataResult { Rv = 0xB3 }, ExtraJsFunctions.MyName()); //wrong
      }
      try
      {
        // Example: length 32 returns 32 bytes as 44 base64 characters. Every 3 bytes take 4
        // characters and the last group of 2 bytes is padded.
        return ExtraJsFunctions.LogExit(
          new DataResult
          {
            Rv = 0x0, //OK
            Data = Convert.ToBase64String(sessions[session].GenerateRandom((int)length))
          },
          ExtraJsFunctions.MyName()
        );
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_GenerateRandom({session}, {length}) failed", e);
        return ExtraJsFunctions.LogExit(new DataResult { Rv = (uint)e.RV }, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// Initializes the PRNG generator with a seed value
    /// </summary>
    /// <param name="session">Session in use</param>
    /// <param name="seed">Seed value</param>
    /// <returns></returns>
    protected /*CK_RV*/uint C_SeedRandom(/*CK_SESSION_HANDLE*/ulong session, /*CK_BYTE[] base64*/string seed)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session, seed });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit((/*CK_RV*/uint)0x190, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((/*CK_RV*/uint)0xB3, ExtraJsFunctions.MyName()); //wrong
      }
      try
      {
        // The seed is taken as base64 text and decoded before the call.
        sessions[session].SeedRandom(ConvertUtils.Base64StringToBytes(seed));

        return ExtraJsFunctions.LogExit((/*CK_RV*/uint)0x0, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_SeedRandom({session}, {seed}) failed", e);
        return ExtraJsFunctions.LogExit((/*CK_RV*/uint)e.RV, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// ObjectId is the new handle on success and 0 on failure.
    /// </summary>
    public struct CreateObjectResult
    {
      public uint Rv;
      public ulong ObjectId;
    }

    /// <summary>
    /// Create a new object as defines by the jsValue array
    /// </summary>
    /// <param name="session">Created object's session</param>
    /// <param name="template">Array of attributes</param>
    /// <returns>Command execution result + the new object handle</returns>
    protected CreateObjectResult C_CreateObject(/*CK_SESSION_HANDLE*/ulong session, JsValue template)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit(new CreateObjectResult { Rv = 0x190 }, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit(new CreateObjectResult { Rv = 0xB3 }, ExtraJsFunctions.MyName()); //wrong
      }
      if (!template.IsArray())
      {
        return ExtraJsFunctions.LogExit(new CreateObjectResult { Rv = 0x7 }, ExtraJsFunctions.MyName()); //args failed
      }
      try
      {
        List<IObjectAttribute> attr_template;
        try
        {
          attr_template = AttributesFromTemplate(template);
        }
        catch (Exception ex)
        {
          Logger.Log.Error("C_CreateObject: Error converting parameters", ex);
          return ExtraJsFunctions.LogExit(new CreateObjectResult { Rv = 0x7 }, ExtraJsFunctions.MyName()); //args failed
        }

        IObjectHandle h = sessions[session].CreateObject(attr_template);

        return ExtraJsFunctions.LogExit(new CreateObjectResult { Rv = 0x0, ObjectId = h.ObjectId }, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_CreateObject({session}, {template}) failed", e);
        return ExtraJsFunctions.LogExit(new CreateObjectResult { Rv = (uint)e.RV }, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// Creates a copy of an object by copies object attributes based on provided template and then adds attributes from the same template
    /// </summary>
    /// <param name="session">Session where the object is copied</param>
    /// <param name="objectId">CK_OBJECT_HANDLE of the object to copy</param>
    /// <param name="template">Array of attributes</param>
    /// <returns>Command execution result + the new object handle</returns>
    protected CreateObjectResult C_CopyObject(/*CK_SESSION_HANDLE*/ulong session, /*CK_OBJECT_HANDLE*/ulong objectId, JsValue template)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session, objectId });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit(new CreateObjectResult { Rv = 0x190 }, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit(new CreateObjectResult { Rv = 0xB3 }, ExtraJsFunctions.MyName()); //wrong
      }
      if (!template.IsArray())
      {
        return ExtraJsFunctions.LogExit(new CreateObjectResult { Rv = 0x7 }, ExtraJsFunctions.MyName()); //args failed
      }
      try
      {
        List<IObjectAttribute> attr_template;
        try
        {
          attr_template = AttributesFromTemplate(template);
        }
        catch (Exception ex)
        {
          Logger.Log.Error("C_CopyObject: Error converting parameters", ex);
          return ExtraJsFunctions.LogExit(new CreateObjectResult { Rv = 0x7 }, ExtraJsFunctions.MyName()); //args failed
        }

        ISession s = sessions[session];

        // The copy takes the source's attributes, overridden by those in the template. The source
        // object keeps its handle.
        IObjectHandle h = s.CopyObject(objectHandleFactory.Create(objectId), attr_template);

        return ExtraJsFunctions.LogExit(new CreateObjectResult { Rv = 0x0, ObjectId = h.ObjectId }, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_CopyObject({session}, {objectId}, {template.ToString()}) failed", e);
        return ExtraJsFunctions.LogExit(new CreateObjectResult { Rv = (uint)e.RV }, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// must be called first to initialize pkcs11lib
    /// </summary>
    /// <param name="libname">Full name of the library</param>
    /// <returns>Command result</returns>
    protected /*CK_RV*/uint C_Initialize(/*string*/string libname)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { libname });
      // A second call while a module is loaded is refused. C_Finalize must run first before
      // another library can be loaded.
      if (!(p11lib is null))
      {
        return ExtraJsFunctions.LogExit((/*CK_RV*/uint)0x6, ExtraJsFunctions.MyName()); //already initialized
      }
      try
      {
        // Loading can fail with exceptions other than Pkcs11Exception, such as a missing or
        // incompatible library file, so everything is caught here. All of these are reported as
        // 0x6, the same code as a repeated call; only the log tells them apart.
        pkcs = new Pkcs11Extended(libname);
        p11lib = pkcs.StandardPkcs11;

        // Starts with no sessions; handles from a previous load are never looked up again.
        sessions = new Dictionary<ulong, ISession>();

        return ExtraJsFunctions.LogExit((/*CK_RV*/uint)0x0, ExtraJsFunctions.MyName());
      }
      catch (Exception ex)
      {
        Logger.Log.Fatal($"Cannot initalize PKCS11Interop", ex);
        return ExtraJsFunctions.LogExit((/*CK_RV*/uint)0x6, ExtraJsFunctions.MyName()); //failed
      }
    }

    /// <summary>
    /// Retrieves general information about a PKCS#11 library.
    /// </summary>
    /// <returns>Information about a PKCS#11 library</returns>
    protected ILibraryInfo C_GetInfo()
    {
      // Unlike the other calls, this one throws instead of returning a status code. On success it
      // returns the library's info object directly.
      if (p11lib is null)
      {
        throw new Exception("Pkcs11 is not initialized. Run C_Initialize");
      }
      return p11lib.GetInfo();
    }


    /// <summary>
    /// C_Finalize indicates that an application is done with the cryptographic library
    /// </summary>
    /// <returns>Command result</returns>
    protected /*CK_RV*/uint C_Finalize()
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName());
      // When no module is loaded this only returns 0, so a second call also returns 0.
      if (!(pkcs is null))
      {
        Logger.Log.Info("Closing all sessions");
        // Sessions are closed before the module is disposed, because each close is a call into the
        // module.
        sessions.Values.ToList().ForEach(x => { x.CloseSession(); });
        sessions.Clear();
        slots.Clear();

        pkcs.Dispose();
        pkcs = null;
        p11lib = null;
      }

      return ExtraJsFunctions.LogExit((/*CK_RV*/uint)0x0, ExtraJsFunctions.MyName());
    }

    /// <summary>
    /// Slots is an empty array, never null, when Rv is not 0, so scripts can read its length
    /// without a check.
    /// </summary>
    public struct SlotList
    {
      public uint Rv;
      public /*CK_SLOT_ID[]*/ulong[] Slots;
    }

    /// <summary>
    /// Obtains a list of slots in the system
    /// </summary>
    /// <param name="isTokenPresent">If true, only slots with a token are returned, if false, all slots are returned</param>
    /// <returns>List of slot ids</returns>
    protected SlotList C_GetSlotList(/*CK_BBOOL*/bool isTokenPresent)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { isTokenPresent });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit(new SlotList { Rv = 0x190, Slots = new ulong[0] }, ExtraJsFunctions.MyName()); //not initialized
      }
      try
      {
        // The listing also becomes the cache that GetSlot searches first. With isTokenPresent
        // true, slots without a token are left out of both.
        slots = p11lib.GetSlotList(isTokenPresent ? SlotsType.WithTokenPresent : SlotsType.WithOrWithoutTokenPresent);

        // Each id is read through GetSlotInfo, which is one module call per slot.
        return ExtraJsFunctions.LogExit(
          new SlotList
          {
            Rv = 0x0,
            Slots = slots.Select(s => s.GetSlotInfo().SlotId).ToArray()
          },
          ExtraJsFunctions.MyName()
        );
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_GetSlotList({isTokenPresent}) failed", e);
        return ExtraJsFunctions.LogExit(
          new SlotList
          {
            Rv = (uint)e.RV,
            Slots = new ulong[0],
          },
          ExtraJsFunctions.MyName()
        );
      }
    }

    public struct SlotInfoResult
    {
      public uint Rv;
      public ISlotInfo Info;
    }

    /// <summary>
    /// Get slot information
    /// </summary>
    /// <param name="slot">Slot ID</param>
    /// <returns>Command result + slot info</returns>
    protected SlotInfoResult C_GetSlotInfo(/*CK_SLOT_ID*/ulong slot)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { slot });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit(new SlotInfoResult { Rv = 0x190, Info = null }, ExtraJsFunctions.MyName()); //not initialized
      }
      ISlot s = GetSlot(slot);
      if (s is null)
      {
        return ExtraJsFunctions.LogExit(new SlotInfoResult { Rv = 0x3, Info = null }, ExtraJsFunctions.MyName());
      }
      try
      {
        return ExtraJsFunctions.LogExit(
          new SlotInfoResult { Rv = 0x0, Info = s.GetSlotInfo() },
          ExtraJsFunctions.MyName()
        );
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_GetSlotInfo({slot}) failed", e);
        return ExtraJsFunctions.LogExit(new SlotInfoResult { Rv = (uint)e.RV, Info = null }, ExtraJsFunctions.MyName());
      }
    }

    public struct TokenInfoResult
    {
      public uint Rv;
      public ITokenInfo Info;
    }

    /// <summary>
    /// Get Token information
    /// </summary>
    /// <param name="slot">Slot ID</param>
    /// <returns>Command result + token info</returns>
    protected TokenInfoResult C_GetTokenInfo(/*CK_SLOT_ID*/ulong slot)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { slot });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit(new TokenInfoResult { Rv = 0x190, Info = null }, ExtraJsFunctions.MyName()); //not initialized
      }
      ISlot s = GetSlot(slot);
      if (s is null)
      {
        return ExtraJsFunctions.LogExit(new TokenInfoResult { Rv = 0x3, Info = null }, ExtraJsFunctions.MyName());
      }
      try
      {
        ITokenInfo info = s.GetTokenInfo();
        Logger.Log.Trace("Got info");

        return ExtraJsFunctions.LogExit(
          new TokenInfoResult { Rv = 0x0, Info = info },
          ExtraJsFunctions.MyName()
        );
      }
      catch (Pkcs11Exception e)
      {
        uint rv = (uint)e.RV;
        // The message shows the library's name for the code and its numeric value.
        Logger.Log.Error($"C_GetTokenInfo({slot}) failed with code {e.RV} ({rv}).", e);
        return ExtraJsFunctions.LogExit(
          new TokenInfoResult { Rv = rv, Info = null },
          ExtraJsFunctions.MyName()
        );
      }
    }

    public struct MechanismListResult
    {
      public uint Rv;
      public CKM[] Mechanisms;
    }

    /// <summary>
    /// Get mechanism list for a slot
    /// </summary>
    /// <param name="slot">Slot to get mechanism list</param>
    /// <returns>Command result + list of mechanisms</returns>
    protected MechanismListResult C_GetMechanismList(/*CK_SLOT_ID*/ulong slot)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { slot });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit(new MechanismListResult { Rv = 0x190 }, ExtraJsFunctions.MyName()); //not initialized
      }
      ISlot s = GetSlot(slot);
      if (s is null)
      {
        return ExtraJsFunctions.LogExit(new MechanismListResult { Rv = 0x3 }, ExtraJsFunctions.MyName());
      }
      try
      {
        List<CKM> mech = s.GetMechanismList();

        return ExtraJsFunctions.LogExit(
          new MechanismListResult { Rv = 0x0, Mechanisms = mech.ToArray() },
          ExtraJsFunctions.MyName()
        );
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_GetMechanismList({slot}) failed", e);
        return ExtraJsFunctions.LogExit(
          new MechanismListResult { Rv = (uint)e.RV },
          ExtraJsFunctions.MyName()
        );
      }
      catch (Exception e)
      {
        // Any failure that isn't a Pkcs11Exception maps to the fixed code 0x05 instead of reaching
        // the script.
        Logger.Log.Error($"C_GetMechanismList({slot}) failed", e);
        return ExtraJsFunctions.LogExit(
          new MechanismListResult { Rv = 0x05 },
          ExtraJsFunctions.MyName()
        );
      }
    }

    public struct MechanismInfoResult
    {
      public uint Rv;
      public IMechanismInfo Info;
    }

    /// <summary>
    /// Gets information about a particular mechanism possibly supported by a token
    /// </summary>
    /// <param name="slot">Slot in use</param>
    /// <param name="mechanism">PKCS#11 mechanism identifier</param>
    /// <returns>Command result + mechanism info</returns>
    protected MechanismInfoResult C_GetMechanismInfo(/*CK_SLOT_ID*/ulong slot, /*CK_MECHANISM_TYPE*/ulong mechanism)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { mechanism });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit(new MechanismInfoResult { Rv = 0x190 }, ExtraJsFunctions.MyName()); //not initialized
      }
      ISlot s = GetSlot(slot);
      if (s is null)
      {
        return ExtraJsFunctions.LogExit(new MechanismInfoResult { Rv = 0x3 }, ExtraJsFunctions.MyName());
      }
      try
      {
        IMechanismInfo mechInfo = s.GetMechanismInfo((CKM)(uint)mechanism);

        return ExtraJsFunctions.LogExit(
          new MechanismInfoResult { Rv = 0x0, Info = mechInfo },
          ExtraJsFunctions.MyName()
        );
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_GetMechanismInfo({slot}, {mechanism}) failed", e);
        return ExtraJsFunctions.LogExit(
          new MechanismInfoResult { Rv = (uint)e.RV },
          ExtraJsFunctions.MyName()
        );
      }
      catch (Exception e)
      {
        // Any failure that isn't a Pkcs11Exception maps to the fixed code 0x05 instead of reaching
        // the script.
        Logger.Log.Error($"C_GetMechanismInfo({slot}, {mechanism}) failed", e);
        return ExtraJsFunctions.LogExit(
          new MechanismInfoResult { Rv = 0x05 },
          ExtraJsFunctions.MyName()
        );
      }
    }

    /// <summary>
    /// Initialize the Token
    /// </summary>
    /// <param name="slot">Slot to initialize</param>
    /// <param name="pin">Pin</param>
    /// <param name="label">New label</param>
    /// <param name="base64">type of conding: false=utf8, true=base64</param>
    /// <returns>Command result</returns>
    protected /*CK_RV*/uint C_InitToken(/*CK_SLOT_ID*/ulong slot, /*CK_UTF8CHAR*/string pin, /*CK_UTF8CHAR*/string label, /*CK_BYTE[]*/ bool base64 = false)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { slot, "PIN not shown", label, base64 });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit((uint)0x190, ExtraJsFunctions.MyName()); //not initialized
      }
      ISlot s = GetSlot(slot);
      if (s is null)
      {
        return ExtraJsFunctions.LogExit((uint)0x3, ExtraJsFunctions.MyName());
      }
      try
      {
        // With base64, the PIN passes through Safe64Convert and the label is decoded with
        // Convert.FromBase64String, which throws FormatException on invalid text. Without it, both
        // are passed as strings.
        if (base64)
        {
          s.InitToken(ExtraJsFunctions.Safe64Convert(pin), Convert.FromBase64String(label));
        }
        else
        {
          s.InitToken(pin, label);
        }
        return ExtraJsFunctions.LogExit((uint)0x0, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_InitToken({slot}, ,{label}, {base64}) failed", e);
        return ExtraJsFunctions.LogExit((uint)e.RV, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// Initialize the PIN
    /// </summary>
    /// <param name="session">Current session</param>
    /// <param name="pin">PIN</param>
    /// <param name="base64">type of conding: false=utf8, true=base64</param>
    /// <returns>Command result</returns>
    protected /*CK_RV*/uint C_InitPIN(/*CK_SESSION_HANDLE*/ulong session, /*CK_UTF8CHAR*/string pin, /*CK_BYTE[]*/ bool base64 = false)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session, "PIN not shown", base64 });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit((uint)0x190, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0xB3, ExtraJsFunctions.MyName()); //wrong
      }
      try
      {
        // With base64 the PIN passes through Safe64Convert; otherwise it is passed as a string.
        if (base64)
        {
          sessions[session].InitPin(ExtraJsFunctions.Safe64Convert(pin));
        }
        else
        {
          sessions[session].InitPin(pin);
        }

        return ExtraJsFunctions.LogExit((uint)0x0, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_InitPIN({session}, , {base64}) failed", e);
        return ExtraJsFunctions.LogExit((uint)e.RV, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// Session is 0 whenever Rv is not 0.
    /// </summary>
    public struct SessionResult
    {
      public uint Rv;
      public /*CK_SESSION_HANDLE*/ulong Session;
    }

    /// <summary>
    /// Open a session
    /// </summary>
    /// <param name="slot">Where to open the session</param>
    /// <param name="flags">Session flags</param>
    /// <returns>Command result + new session id</returns>
    protected SessionResult C_OpenSession(/*CK_SLOT_ID*/ulong slot, /*CK_ULONG*/ulong flags)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { slot, flags });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit(new SessionResult { Rv = 0x190, Session = 0 }, ExtraJsFunctions.MyName()); //not initialized
      }
      // PKCS#11 requires CKF_SERIAL_SESSION on every session; without it the call fails with 0xB4.
      // CKF_RW_SESSION alone decides between read-only and read-write. For example,
      // CKF_SERIAL_SESSION | CKF_RW_SESSION opens read-write, and CKF_SERIAL_SESSION alone opens
      // read-only.
      if ((flags & ((/*CK_ULONG*/ulong)CKF.CKF_SERIAL_SESSION)) == 0)
      {
        return ExtraJsFunctions.LogExit(new SessionResult { Rv = 0xB4, Session = 0 }, ExtraJsFunctions.MyName()); //Read only not managed
      }
      ISlot s = GetSlot(slot);
      if (s is null)
      {
        return ExtraJsFunctions.LogExit(new SessionResult { Rv = 0x3, Session = 0 }, ExtraJsFunctions.MyName());
      }
      // The token check runs before OpenSession, so an empty slot gives 0xE0 without an open
      // attempt.
      if (!s.GetSlotInfo().SlotFlags.TokenPresent)
      {
        return ExtraJsFunctions.LogExit(new SessionResult { Rv = 0xE0, Session = 0 }, ExtraJsFunctions.MyName()); //CKR_TOKEN_NOT_PRESENT
      }
      try
      {
        ISession session = s.OpenSession((flags & ((/*CK_ULONG*/ulong)CKF.CKF_RW_SESSION)) == 0 ? SessionType.ReadOnly : SessionType.ReadWrite);

        ulong id = session.SessionId;
        // If the module hands back a handle that is already in the dictionary, the stored session
        // is closed and replaced, so each handle maps to one ISession.
        if (sessions.ContainsKey(id))
        {
          sessions[id].CloseSession();
        }
        sessions[id] = session;
        // A new session starts with no pending operation, also when a closed session had its handle.
        encrypts.Remove(id);
        decrypts.Remove(id);
        digests.Remove(id);
        signs.Remove(id);
        verifications.Remove(id);

        return ExtraJsFunctions.LogExit(new SessionResult { Rv = 0x0, Session = id }, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_OpenSession({slot}, {flags}) failed", e);
        return ExtraJsFunctions.LogExit(new SessionResult { Rv = (uint)e.RV, Session = 0 }, ExtraJsFunctions.MyName());
      }
      catch (Exception e)
      {
        Logger.Log.Error($"C_OpenSession({slot}, {flags}) failed", e);
        return ExtraJsFunctions.LogExit(new SessionResult { Rv = 0x05, Session = 0 }, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// Close a session. After closing a session, any resources allocated to it can be reused by other sessions.
    /// </summary>
    /// <param name="session">Session to close</param>
    /// <returns>Command result</returns>
    protected /*CK_RV*/uint C_CloseSession(/*CK_SESSION_HANDLE*/ulong session)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit((uint)0x190, ExtraJsFunctions.MyName()); //not initialized
      }
      if (sessions.ContainsKey(session))
      {
        try
        {
          ISession s = sessions[session];
          // The entry is removed before CloseSession, so the handle is forgotten even when closing
          // throws and the module's code is returned.
          sessions.Remove(session);
          s.CloseSession();

          return ExtraJsFunctions.LogExit((uint)0x0, ExtraJsFunctions.MyName());
        }
        catch (Pkcs11Exception e)
        {
          Logger.Log.Error($"C_CloseSession({session}) failed", e);
          return ExtraJsFunctions.LogExit((uint)e.RV, ExtraJsFunctions.MyName());
        }
      }
      // An unknown handle, including one already closed, gives 0xB3.
      return ExtraJsFunctions.LogExit((uint)0xB3, ExtraJsFunctions.MyName()); //wrong
    }

    /// <summary>
    /// Close all sessions with a token
    /// </summary>
    /// <param name="slot">Slot to close all sessions</param>
    /// <returns>Command result</returns>
    protected /*CK_RV*/uint C_CloseAllSessions(/*CK_SLOT_ID*/ulong slot)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { slot });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit((uint)0x190, ExtraJsFunctions.MyName()); //not initialized
      }
      ISlot s = GetSlot(slot);
      if (s is null)
      {
        return ExtraJsFunctions.LogExit((uint)0x3, ExtraJsFunctions.MyName());
      }
      // The matching ids are copied with ToList before the loop, because removing entries from a
      // Dictionary while enumerating it throws InvalidOperationException. Each session's slot
      // comes from GetSessionInfo, which is one module call per open session.
      try
      {
        //find sessions from that token
        foreach (ulong id in
          (from p in (IEnumerable<KeyValuePair<ulong, ISession>>)sessions
          where p.Value.GetSessionInfo().SlotId == slot
          select p.Key).ToList())
        {
          sessions[id].CloseSession(); //close them
          sessions.Remove(id);
        }

        // The module call then closes every remaining session on the slot, including ones this
        // dictionary never held.
        s.CloseAllSessions();

        return ExtraJsFunctions.LogExit((uint)0x0, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_CloseAllSessions({slot}) failed", e);
        return ExtraJsFunctions.LogExit((uint)e.RV, ExtraJsFunctions.MyName());
      }
    }

    public struct SessionInfoResult
    {
      public uint Rv;
      public ISessionInfo Info;
    }

    /// <summary>
    /// Gets information about state of a session
    /// </summary>
    /// <param name="session">Session in use</param>
    /// <returns>Command result + session info</returns>
    protected SessionInfoResult C_GetSessionInfo(/*CK_SESSION_HANDLE*/ulong session)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit(new SessionInfoResult { Rv = 0x190 }, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit(new SessionInfoResult { Rv = 0xB3 }, ExtraJsFunctions.MyName()); //wrong
      }
      try
      {
        return ExtraJsFunctions.LogExit(
          new SessionInfoResult { Rv = 0x0, Info = sessions[session].GetSessionInfo() },
          ExtraJsFunctions.MyName()
        );
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_GetSessionInfo({session}) failed", e);
        return ExtraJsFunctions.LogExit(new SessionInfoResult { Rv = (uint)e.RV }, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// Gets the value of a PKCS#11 session property
    /// </summary>
    /// <param name="session">Session in use</param>
    /// <param name="property">Property to get</param>
    /// <returns>Command result + property value</returns>
    protected DataResult C_GetProperty(/*CK_SESSION_HANDLE*/ulong session, /*boolean property (pcks11-helper only)*/string property)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session, property });
      if (pkcs is null)
      {
        return ExtraJsFunctions.LogExit(new DataResult { Rv = 0x190 }, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit(new DataResult { Rv = 0xB3 }, ExtraJsFunctions.MyName()); //wrong
      }
      try
      {
        // A property query of the Pkcs11Extended wrapper; the raw bytes come back as base64.
        byte[] res = pkcs.GetSessionProperty(sessions[session], property);
        return ExtraJsFunctions.LogExit(new DataResult { Rv = 0x0, Data = Convert.ToBase64String(res) }, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_GetProperty({session}, {property}) failed", e);
        return ExtraJsFunctions.LogExit(new DataResult { Rv = (uint)e.RV }, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// Login with a token
    /// </summary>
    /// <param name="session">Session to login</param>
    /// <param name="userType">CKU_SO /CKU_USER / CKU_CONTEXT_SPECIFIC</param>
    /// <param name="pin">Pin to login</param>
    /// <param name="base64">Wherether the pin is base64ls or UFT8 string</param>
    /// <returns>Command result</returns>
    protected /*CK_RV*/uint C_Login(/*CK_SESSION_HANDLE*/ulong session, /*CK_USER_TYPE*/ CKU userType, /*CK_UTF8CHAR[]*/string pin, /*CK_BYTE[]*/ bool base64 = false)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session, userType, "PIN not shown", base64 });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit((uint)0x190, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0xB3, ExtraJsFunctions.MyName()); //wrong
      }
      try
      {
        // userType comes from the CKU constants set up for scripts. With base64 the PIN passes
        // through Safe64Convert; otherwise it is passed as a string.
        if (base64)
        {
          sessions[session].Login(userType, ExtraJsFunctions.Safe64Convert(pin));
        }
        else
        {
          sessions[session].Login(userType, pin);
        }
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error("C_Login failed", e);
        return ExtraJsFunctions.LogExit((uint)e.RV, ExtraJsFunctions.MyName());
      }

      return ExtraJsFunctions.LogExit((uint)0x0, ExtraJsFunctions.MyName());
    }

    /// <summary>
    /// Logout of a session
    /// </summary>
    /// <param name="session">Session to logout</param>
    /// <returns>Command result</returns>
    protected /*CK_RV*/uint C_Logout(/*CK_SESSION_HANDLE*/ulong session)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit((uint)0x190, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0xB3, ExtraJsFunctions.MyName()); //wrong
      }
      try
      {
        sessions[session].Logout();
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error("C_Logout failed", e);
        return ExtraJsFunctions.LogExit((uint)e.RV, ExtraJsFunctions.MyName());
      }

      return ExtraJsFunctions.LogExit((uint)0x0, ExtraJsFunctions.MyName());
    }

    /// <summary>
    /// DestroyObject destroys an object.
    /// </summary>
    /// <param name="session">Session in use</param>
    /// <param name="objectId">ID of the object to destroy</param>
    /// <returns>Command result</returns>
    protected /*CK_RV*/uint C_DestroyObject(/*CK_SESSION_HANDLE*/ulong session, /*CK_OBJECT_HANDLE*/ulong objectId)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session, objectId });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit((uint)0x190, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0xB3, ExtraJsFunctions.MyName()); //wrong
      }
      try
      {
        sessions[session].DestroyObject(objectHandleFactory.Create(objectId));

        return ExtraJsFunctions.LogExit((uint)0x0, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_DestroyObject({session}, {objectId}) failed", e);
        return ExtraJsFunctions.LogExit((uint)e.RV, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// Initilize a cipher operation
    /// </summary>
    /// <param name="session">Session</param>
    /// <param name="mechanism">Algorythm</param>
    /// <param name="key">Key to use</param>
    /// <returns>Command result</returns>
    protected /*CK_RV*/uint C_EncryptInit(/*CK_SESSION_HANDLE*/ulong session, /*CK_MECHANISM*/JsValue mechanism, /*CK_OBJECT_HANDLE*/ulong key)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session, mechanism?.ToString(), key });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit((uint)0x190, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0xB3, ExtraJsFunctions.MyName()); //wrong
      }
      // A second Init on the same session without C_EncryptFinal is refused with 0x90, and the
      // stored mechanism and key stay as they were.
      if (encrypts.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0x90, ExtraJsFunctions.MyName()); //already started
      }
      try
      {
        // Only the mechanism and the key handle are stored, and nothing reaches the module yet. A
        // wrong key handle or an unsupported mechanism therefore shows up at C_Encrypt, not here.
        // A malformed mechanism object throws from MechanismFromTemplate and reaches the script as
        // an exception, not as a status code.
        encrypts.Add(session, (MechanismFromTemplate(mechanism), key));
        return ExtraJsFunctions.LogExit((uint)0x0, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_EncryptInit({session}, {mechanism.ToString()}) failed", e);
        return ExtraJsFunctions.LogExit((uint)e.RV, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// Encript data
    /// </summary>
    /// <param name="session">Session</param>
    /// <param name="data">Data to encript (base64)</param>
    /// <returns>Command result + encripted block (base64)</returns>
    protected DataResult C_Encrypt(/*CK_SESSION_HANDLE*/ulong session, /*CK_BYTE[] in base64*/string data)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session, "data not shown" });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit(new DataResult { Rv = 0x190 }, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit(new DataResult { Rv = 0xB3 }, ExtraJsFunctions.MyName()); //wrong
      }
      if (!encrypts.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit(new DataResult { Rv = 0x91 }, ExtraJsFunctions.MyName()); //not started
      }
      (IMechanism mech, ulong key) in_value = encrypts[session];
      try
      {
        // Each call runs a complete single-part encryption with the stored mechanism and key, so
        // C_Encrypt can be repeated between Init and Final. Every call reuses the same mechanism
        // object, parameter bytes included.
        byte[] out_value = sessions[session].Encrypt(encrypts[session].Item1, objectHandleFactory.Create(in_value.key), Convert.FromBase64String(data));

        return ExtraJsFunctions.LogExit(new DataResult { Rv = 0x0, Data = Convert.ToBase64String(out_value) }, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_Encrypt({session}) failed", e);
        return ExtraJsFunctions.LogExit(new DataResult { Rv = (uint)e.RV }, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// Finish encription
    /// </summary>
    /// <param name="session">Session</param>
    /// <returns>Command result</returns>
    protected /*CK_RV*/uint C_EncryptFinal(/*CK_SESSION_HANDLE*/ulong session)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit((uint)0x190, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0xB3, ExtraJsFunctions.MyName()); //wrong
      }
      if (!encrypts.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0x91, ExtraJsFunctions.MyName()); //not started
      }
      // Final only discards the stored state and produces no trailing output, because each
      // C_Encrypt already returned all of its data.
      encrypts.Remove(session);

      return ExtraJsFunctions.LogExit((uint)0x0, ExtraJsFunctions.MyName());
    }

    /// <summary>
    /// Inicialize decryption process
    /// </summary>
    /// <param name="session">Session</param>
    /// <param name="mechanism">Cipher to use</param>
    /// <param name="key">Key to use</param>
    /// <returns>Command result</returns>
    protected /*CK_RV*/uint C_DecryptInit(/*CK_SESSION_HANDLE*/ulong session, /*CK_MECHANISM*/JsValue mechanism, /*CK_OBJECT_HANDLE*/ulong key)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session, mechanism?.ToString(), key });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit((uint)0x190, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0xB3, ExtraJsFunctions.MyName()); //wrong
      }
      // As with encryption, a pending decryption must be ended with C_DecryptFinal before a new
      // one starts.
      if (decrypts.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0x90, ExtraJsFunctions.MyName()); //already started
      }
      try
      {
        // Nothing reaches the module until C_Decrypt, so key and mechanism errors appear there.
        decrypts.Add(session, (MechanismFromTemplate(mechanism), key));
        return ExtraJsFunctions.LogExit((uint)0x0, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_DecryptInit({session}, {mechanism.ToString()}) failed", e);
        return ExtraJsFunctions.LogExit((uint)e.RV, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// Decrypt
    /// </summary>
    /// <param name="session">Session</param>
    /// <param name="data">Data to decrypt (base64)</param>
    /// <returns>Command result + decrypted block</returns>
    protected DataResult C_Decrypt(/*CK_SESSION_HANDLE*/ulong session, /*CK_BYTE[] in base64*/string data)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session, data });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit(new DataResult { Rv = 0x190 }, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit(new DataResult { Rv = 0xB3 }, ExtraJsFunctions.MyName()); //wrong
      }
      if (!decrypts.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit(new DataResult { Rv = 0x91 }, ExtraJsFunctions.MyName()); //not started
      }
      (IMechanism mech, ulong key) in_value = decrypts[session];
      try
      {
        // Each call is a complete single-part decryption with the stored mechanism and key and can
        // be repeated until Final.
        byte[] out_value = sessions[session].Decrypt(decrypts[session].Item1, objectHandleFactory.Create(in_value.key), Convert.FromBase64String(data));

        return ExtraJsFunctions.LogExit(new DataResult { Rv = 0x0, Data = Convert.ToBase64String(out_value) }, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_Decrypt({session}, {data}) failed", e);
        return ExtraJsFunctions.LogExit(new DataResult { Rv = (uint)e.RV }, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// Finish decryption
    /// </summary>
    /// <param name="session">Session</param>
    /// <returns>Command result</returns>
    protected /*CK_RV*/uint C_DecryptFinal(/*CK_SESSION_HANDLE*/ulong session)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit((uint)0x190, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0xB3, ExtraJsFunctions.MyName()); //wrong
      }
      if (!decrypts.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0x91, ExtraJsFunctions.MyName()); //not started
      }
      // Only the stored state is discarded; each C_Decrypt already returned all of its output.
      decrypts.Remove(session);

      return ExtraJsFunctions.LogExit((uint)0x0, ExtraJsFunctions.MyName());
    }

    /// <summary>
    /// Inicialize digest operation
    /// </summary>
    /// <param name="session">Session</param>
    /// <param name="mechanism">Algorithm</param>
    /// <returns>Command result</returns>
    protected /*CK_RV*/uint C_DigestInit(/*CK_SESSION_HANDLE*/ulong session, /*CK_MECHANISM*/JsValue mechanism)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session, mechanism?.ToString() });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit((uint)0x190, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0xB3, ExtraJsFunctions.MyName()); //wrong
      }
      if (digests.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0x90, ExtraJsFunctions.MyName()); //already started
      }
      try
      {
        // Only the mechanism is stored; the module sees it first at C_Digest.
        digests.Add(session, MechanismFromTemplate(mechanism));
        return ExtraJsFunctions.LogExit((uint)0x0, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_DigestInit({session}, {mechanism.ToString()}) failed", e);
        return ExtraJsFunctions.LogExit((uint)e.RV, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// Calculate a Digest
    /// </summary>
    /// <param name="session">Session</param>
    /// <param name="data">Data to use</param>
    /// <returns>Comand result + digest</returns>
    protected DataResult C_Digest(/*CK_SESSION_HANDLE*/ulong session, /*CK_BYTE[] in base64*/string data)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session, "data not shown" });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit(new DataResult { Rv = 0x190 }, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit(new DataResult { Rv = 0xB3 }, ExtraJsFunctions.MyName()); //wrong
      }
      if (!digests.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit(new DataResult { Rv = 0x91 }, ExtraJsFunctions.MyName()); //not started
      }
      try
      {
        // The whole input is hashed in one call, and the digest bytes come back as base64.
        byte[] digest = sessions[session].Digest(digests[session], Convert.FromBase64String(data));

        return ExtraJsFunctions.LogExit(new DataResult { Rv = 0x0, Data = Convert.ToBase64String(digest) }, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_Digest({session}) failed", e);
        return ExtraJsFunctions.LogExit(new DataResult { Rv = (uint)e.RV }, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// Finish digest operation
    /// </summary>
    /// <param name="session">Session</param>
    /// <returns>Command result</returns>
    protected /*CK_RV*/uint C_DigestFinal(/*CK_SESSION_HANDLE*/ulong session)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit((uint)0x190, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0xB3, ExtraJsFunctions.MyName()); //wrong
      }
      if (!digests.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0x91, ExtraJsFunctions.MyName()); //not started
      }
      digests.Remove(session);

      return 0;
    }

    /// <summary>
    /// Inicialize sign process
    /// </summary>
    /// <param name="session">Session</param>
    /// <param name="mechanism">Algorithm to use</param>
    /// <param name="key">Key to use</param>
    /// <returns>Command result</returns>
    protected /*CK_RV*/uint C_SignInit(/*CK_SESSION_HANDLE*/ulong session, /*CK_MECHANISM*/JsValue mechanism, /*CK_OBJECT_HANDLE*/ulong key)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session, mechanism?.ToString(), key });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit((uint)0x190, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0xB3, ExtraJsFunctions.MyName()); //wrong
      }
      if (signs.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0x90, ExtraJsFunctions.MyName()); //already started
      }
      try
      {
        // Only the mechanism and key handle are stored; the module sees them first at C_Sign.
        signs.Add(session, (MechanismFromTemplate(mechanism), key));
        return ExtraJsFunctions.LogExit((uint)0x0, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_SignInit({session}, {mechanism.ToString()}, {key}) failed", e);
        return ExtraJsFunctions.LogExit((uint)e.RV, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// Sign
    /// </summary>
    /// <param name="session">Session</param>
    /// <param name="data">Data to sign</param>
    /// <returns>Command result + signed data</returns>
    protected DataResult C_Sign(/*CK_SESSION_HANDLE*/ulong session, /*CK_BYTE[] in base64*/string data)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session, "data not shown" });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit(new DataResult { Rv = 0x190 }, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit(new DataResult { Rv = 0xB3 }, ExtraJsFunctions.MyName()); //wrong
      }
      if (!signs.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit(new DataResult { Rv = 0x91 }, ExtraJsFunctions.MyName()); //not started
      }
      (IMechanism mech, ulong key) = signs[session];
      try
      {
        // The whole input is signed in one call with the stored mechanism and key, and this can be
        // repeated until Final.
        byte[] signature = sessions[session].Sign(signs[session].Item1, objectHandleFactory.Create(key), Convert.FromBase64String(data));
        return ExtraJsFunctions.LogExit(new DataResult { Rv = 0x0, Data = Convert.ToBase64String(signature) }, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_Sign({session}) failed", e);
        return ExtraJsFunctions.LogExit(new DataResult { Rv = (uint)e.RV }, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// Finish sign process
    /// </summary>
    /// <param name="session">Session</param>
    /// <returns>Command result</returns>
    protected /*CK_RV*/uint C_SignFinal(/*CK_SESSION_HANDLE*/ulong session)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit((uint)0x190, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0xB3, ExtraJsFunctions.MyName()); //wrong
      }
      if (!signs.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0x91, ExtraJsFunctions.MyName()); //not started
      }
      signs.Remove(session);

      return ExtraJsFunctions.LogExit((uint)0x0, ExtraJsFunctions.MyName());
    }

    /// <summary>
    /// Inicialize verification process
    /// </summary>
    /// <param name="session">Session</param>
    /// <param name="mechanism">Algorithm</param>
    /// <param name="key">Key to use</param>
    /// <returns>Command result</returns>
    protected /*CK_RV*/uint C_VerifyInit(/*CK_SESSION_HANDLE*/ulong session, /*CK_MECHANISM*/JsValue mechanism, /*CK_OBJECT_HANDLE*/ulong key)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session, mechanism?.ToString(), key });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit((uint)0x190, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0xB3, ExtraJsFunctions.MyName()); //wrong
      }
      if (verifications.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0x90, ExtraJsFunctions.MyName()); //already started
      }
      try
      {
        // Only the mechanism and key handle are stored; the module sees them first at C_Verify.
        verifications.Add(session, (MechanismFromTemplate(mechanism), key));
        return ExtraJsFunctions.LogExit((uint)0x0, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_VerifyInit({session}, {mechanism.ToString()}, {key}) failed", e);
        return ExtraJsFunctions.LogExit((uint)e.RV, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// Verify
    /// </summary>
    /// <param name="session">Session</param>
    /// <param name="data">Original data to verify signature</param>
    /// <param name="signature">Signed data</param>
    /// <returns></returns>
    protected /*CK_RV*/uint C_Verify(/*CK_SESSION_HANDLE */ulong session, /*CK_BYTE[] in base64*/string data, /*CK_BYTE[] in base64*/string signature)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session, data, signature });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit((uint)0x190, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0xB3, ExtraJsFunctions.MyName()); //wrong
      }
      if (!verifications.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0x91, ExtraJsFunctions.MyName()); //not started
      }
      (IMechanism mech, ulong key) = verifications[session];
      try
      {
        // Data and signature are both base64 and are checked in one call.
        sessions[session].Verify(mech, objectHandleFactory.Create(key), Convert.FromBase64String(data), Convert.FromBase64String(signature), out bool valid);
        // A signature that does not match is not an exception. The module reports it through
        // valid, and that maps to 0xC0 instead of 0. Any other nonzero code comes from a thrown
        // Pkcs11Exception.
        return ExtraJsFunctions.LogExit((uint)(valid ? 0 : 0xC0), ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_Verify({session}, {data}, {signature}) failed", e);
        return ExtraJsFunctions.LogExit((uint)e.RV, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// Finishes verify process
    /// </summary>
    /// <param name="session">Session</param>
    /// <returns>Command result</returns>
    protected /*CK_RV*/uint C_VerifyFinal(/*CK_SESSION_HANDLE*/ulong session)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit((uint)0x190, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0xB3, ExtraJsFunctions.MyName()); //wrong
      }
      if (!verifications.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0x91, ExtraJsFunctions.MyName()); //not started
      }
      verifications.Remove(session);

      return ExtraJsFunctions.LogExit((uint)0x0, ExtraJsFunctions.MyName());
    }

    /// <summary>
    /// Generate a key
    /// </summary>
    /// <param name="session">Session</param>
    /// <param name="mechanism">Mechanism</param>
    /// <param name="template">Array of attributes</param>
    /// <returns>Command result + the new object</returns>
    protected CreateObjectResult C_GenerateKey(/*CK_SESSION_HANDLE session*/ulong session, /*CK_MECHANISM*/JsValue mechanism, /*CK_ATTRIBUTE[]*/JsValue template)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session, mechanism?.ToString(), template?.ToString() });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit(new CreateObjectResult { Rv = 0x190 }, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit(new CreateObjectResult { Rv = 0xB3 }, ExtraJsFunctions.MyName()); //wrong
      }
      if (!template.IsArray())
      {
        return ExtraJsFunctions.LogExit(new CreateObjectResult { Rv = 0x7 }, ExtraJsFunctions.MyName()); //args failed
      }
      try
      {
        // Runs directly with no Init state; the new key's handle is returned in ObjectId.
        IObjectHandle key = sessions[session].GenerateKey(MechanismFromTemplate(mechanism), AttributesFromTemplate(template));

        return ExtraJsFunctions.LogExit(new CreateObjectResult { Rv = 0x0, ObjectId = key.ObjectId }, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_GenerateKey({session}, {mechanism.ToString()}, {template.ToString()}) failed", e);
        return ExtraJsFunctions.LogExit(new CreateObjectResult { Rv = (uint)e.RV }, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// Generates a public/private key pair.
    /// </summary>
    /// <param name="session">Session</param>
    /// <param name="mechanism">Mechanism</param>
    /// <param name="pubTemplate">Public key attribute template</param>
    /// <param name="privTemplate">Private key attribute template</param>
    /// <returns>Command result + the new public/private objects as an array</returns>
    protected FindResults C_GenerateKeyPair(/*CK_SESSION_HANDLE*/ulong session, /*CK_MECHANISM*/JsValue mechanism, /*CK_ATTRIBUTE[]*/JsValue pubTemplate, /*CK_ATTRIBUTE[]*/JsValue privTemplate)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session, mechanism?.ToString(), pubTemplate?.ToString(), privTemplate?.ToString() });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit(new FindResults { Rv = 0x190 }, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit(new FindResults { Rv = 0xB3 }, ExtraJsFunctions.MyName()); //wrong
      }
      if (!privTemplate.IsArray() || !pubTemplate.IsArray())
      {
        return ExtraJsFunctions.LogExit(new FindResults { Rv = 0x7 }, ExtraJsFunctions.MyName()); //args failed
      }
      try
      {
        sessions[session].GenerateKeyPair(MechanismFromTemplate(mechanism), AttributesFromTemplate(pubTemplate), AttributesFromTemplate(privTemplate), out IObjectHandle pubKey, out IObjectHandle privKey);

        // Objects is always [public, private] in that order, with Count 2.
        return ExtraJsFunctions.LogExit(
          new FindResults { Rv = 0x0, Objects = new[] { pubKey.ObjectId, privKey.ObjectId }, Count = 2 },
          ExtraJsFunctions.MyName()
        );
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_GenerateKeyPair({session}, {mechanism.ToString()}, {pubTemplate.ToString()}, {privTemplate.ToString()}) failed", e);
        return ExtraJsFunctions.LogExit(new FindResults { Rv = (uint)e.RV }, ExtraJsFunctions.MyName());
      }
      catch (Exception e)
      {
        Logger.Log.Error($"C_GenerateKeyPair({session}, {mechanism?.ToString()}, {pubTemplate?.ToString()}, {privTemplate?.ToString()}) failed with exception", e);
        throw e;
      }
    }

    /// <summary>
    /// Wrap (i.e., encrypt) a key
    /// </summary>
    /// <param name="session">Session</param>
    /// <param name="mechanism">Mechanism</param>
    /// <param name="wrappingKey">Wrapping key</param>
    /// <param name="wrappedKey">The key to be wrapped</param>
    /// <returns>Command result + encrypted key in base64</returns>
    protected DataResult C_WrapKey(/*CK_SESSION_HANDLE*/ulong session, /*CK_MECHANISM*/JsValue mechanism, /*CK_OBJECT_HANDLE*/ulong wrappingKey, /*CK_OBJECT_HANDLE*/ulong wrappedKey)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session, mechanism?.ToString(), wrappingKey, wrappedKey });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit(new DataResult { Rv = 0x190 }, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit(new DataResult { Rv = 0xB3 }, ExtraJsFunctions.MyName()); //wrong
      }
      try
      {
        // The key is wrapped in one call and its encrypted bytes come back as base64; no Init call
        // is involved.
        byte[] wrappedKeyValue = sessions[session].WrapKey(MechanismFromTemplate(mechanism), objectHandleFactory.Create(wrappingKey), objectHandleFactory.Create(wrappedKey));

        return ExtraJsFunctions.LogExit(new DataResult { Rv = 0x0, Data = Convert.ToBase64String(wrappedKeyValue) }, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_WrapKey({session}, {mechanism.ToString()}, {wrappingKey}, {wrappedKey}) failed", e);
        return ExtraJsFunctions.LogExit(new DataResult { Rv = (uint)e.RV }, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// Unwrap (i.e., decrypt) and create a key
    /// </summary>
    /// <param name="session">Session</param>
    /// <param name="mechanism">Mechanism</param>
    /// <param name="wrappingKey">Unwrapping key</param>
    /// <param name="wrappedKey">Encrypted (wrapper) key to be unwrapped in base64</param>
    /// <param name="template">Attribute template of unwrapped key</param>
    /// <returns>Command result + new decrypted key</returns>
    protected CreateObjectResult C_UnwrapKey(/*CK_SESSION_HANDLE*/ulong session, /*CK_MECHANISM*/JsValue mechanism, /*CK_OBJECT_HANDLE*/ulong wrappingKey, /*CK_OJECT_HANDLE in base64*/ string wrappedKey, /*CK_ATTRIBUTE[]*/JsValue template)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session, mechanism?.ToString(), wrappingKey, wrappedKey, template?.ToString() });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit(new CreateObjectResult { Rv = 0x190 }, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit(new CreateObjectResult { Rv = 0xB3 }, ExtraJsFunctions.MyName()); //wrong
      }
      if (!template.IsArray())
      {
        return ExtraJsFunctions.LogExit(new CreateObjectResult { Rv = 0x7 }, ExtraJsFunctions.MyName()); //args failed
      }
      try
      {
        // wrappedKey is base64 text, such as the Data of C_WrapKey. The unwrapped key is created
        // with the attributes of template.
        IObjectHandle unwrappedKey = sessions[session].UnwrapKey(MechanismFromTemplate(mechanism), objectHandleFactory.Create(wrappingKey), Convert.FromBase64String(wrappedKey), AttributesFromTemplate(template));

        return ExtraJsFunctions.LogExit(new CreateObjectResult { Rv = 0x0, ObjectId = unwrappedKey.ObjectId }, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_UnwrapKey({session}, {mechanism.ToString()}, {wrappingKey}, {wrappedKey}, {template.ToString()}) failed", e);
        return ExtraJsFunctions.LogExit(new CreateObjectResult { Rv = (uint)e.RV }, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// Changes pin
    /// </summary>
    /// <param name="session">Session</param>
    /// <param name="oldPin">Old PIN</param>
    /// <param name="newPin">New PIN</param>
    /// <param name="base64">wether the PIN is UTF8 or base64</param>
    /// <returns>Command result</returns>
    protected /*CK_RV*/uint C_SetPIN(/*CK_SESSION_HANDLE*/ulong session, /*CK_UTF8CHAR[]*/string oldPin, /*CK_UTF8CHAR[]*/string newPin, bool base64 = false)
    {
      //NOT TRACE PIN
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit((uint)0x190, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0xB3, ExtraJsFunctions.MyName()); //wrong
      }
      try
      {
        // With base64, both PINs pass through Safe64Convert; otherwise both are passed as strings.
        if (base64)
        {
          sessions[session].SetPin(ExtraJsFunctions.Safe64Convert(oldPin), ExtraJsFunctions.Safe64Convert(newPin));
        }
        else
        {
          sessions[session].SetPin(oldPin, newPin);
        }

        return ExtraJsFunctions.LogExit((uint)0x0, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_SetPIN({session}) failed", e);
        return ExtraJsFunctions.LogExit((uint)e.RV, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// Unblocks the PIN of a token.<br/>
    /// Procedure of the PUK (PIN unblocking key) use should be agreed with the token manufacturer or the token issuer.<br/>
    /// This procedure exists only in version 3.00 and above of standard PKCS#11.
    /// </summary>
    /// <param name="session">Session with token where to unblock the PIN</param>
    /// <param name="newPin">New PIN to set</param>
    /// <param name="puk">PIN unblocking key value (agreed with token manufacturer/issuer)</param>
    /// <param name="base64">wether the PIN and the Key are UTF8 or base64</param>
    /// <returns>Command result</returns>
    protected /*CK_RV*/uint C_UnblockPIN(/*CK_SESSION_HANDLE*/ulong session, /*CK_UTF8CHAR[]*/string newPin, /*CK_UTF8CHAR[]*/string puk, bool base64 = false)
    {
      //NOT TRACE PIN
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session });
      if (pkcs is null)
      {
        return ExtraJsFunctions.LogExit((uint)0x190, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0xB3, ExtraJsFunctions.MyName()); //wrong
      }
      try
      {
        if (base64)
        {
          pkcs.UnblockPin(sessions[session], ExtraJsFunctions.Safe64Convert(newPin), ExtraJsFunctions.Safe64Convert(puk));
        }
        else
        {
          // A null argument stays null and is not turned into an empty array.
          byte[] puk_bytes = puk == null ? null : ConvertUtils.Utf8StringToBytes(puk);
          byte[] newPin_bytes = newPin == null ? null : ConvertUtils.Utf8StringToBytes(newPin);

          pkcs.UnblockPin(sessions[session], newPin_bytes, puk_bytes);
        }
        return ExtraJsFunctions.LogExit((uint)0x0, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_UnblockPIN({session}) failed", e);
        return ExtraJsFunctions.LogExit((uint)e.RV, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// ResetPin resets user PIN (CKU_USER) by security officer or user PIN (CKU_USER) by context specific PIN (CKU_CONTEXT_SPECIFIC).
    /// </summary>
    /// <param name="session">Session to use for PIN reset</param>
    /// <param name="userType">Usert type to reset pin</param>
    /// <param name="pin">Current PIN to verify authorisation to change it</param>
    /// <param name="newPin">New PIN to set</param>
    /// <param name="base64">wether the PINs are UTF8 or Base64</param>
    /// <returns>Command result</returns>
    protected /*CK_RV*/uint C_ResetPIN(/*CK_SESSION_HANDLE*/ulong session, /*CK_USER_TYPE*/CKU userType, /*CK_UTF8CHAR[]*/string pin, /*CK_UTF8CHAR[]*/string newPin, bool base64 = false)
    {
      //NOT TRACE PIN
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session, userType });
      if (pkcs is null)
      {
        return ExtraJsFunctions.LogExit((uint)0x190, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0xB3, ExtraJsFunctions.MyName()); //wrong
      }
      try
      {
        // userType names who authorises the reset, and pin is that party's current PIN. The base64
        // flag applies to both PINs.
        if (base64)
        {
          pkcs.ResetPin(sessions[session], userType, ExtraJsFunctions.Safe64Convert(pin), ExtraJsFunctions.Safe64Convert(newPin));
        }
        else
        {
          // A null argument stays null and is not turned into an empty array.
          byte[] pin_bytes = pin == null ? null : ConvertUtils.Utf8StringToBytes(pin);
          byte[] newPin_bytes = newPin == null ? null : ConvertUtils.Utf8StringToBytes(newPin);

          pkcs.ResetPin(sessions[session], userType, pin_bytes, newPin_bytes);
        }
        return ExtraJsFunctions.LogExit((uint)0x0, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_ResetPIN({session}, {userType}) failed", e);
        return ExtraJsFunctions.LogExit((uint)e.RV, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// ResetPinCR is used when set new user PIN (CKU_USER) with context specific PIN (CKU_CONTEXT_SPECIFIC) and challenge-response key (CR key).
    /// </summary>
    /// <param name="session">Session to use for PIN reset</param>
    /// <param name="crKey">Challenge-response key (CR key) in base64</param>
    /// <param name="newPin">New PIN to set</param>
    /// <param name="base64">wether the PIN is UTF8 or Base64</param>
    /// <returns>Command result</returns>
    protected /*CK_RV*/uint C_ResetPINCR(/*CK_SESSION_HANDLE*/ulong session, /*CK_BYTE[] base64*/ string crKey, /*CK_UTF8CHAR[]*/string newPin, bool base64 = false)
    {
      //NOT TRACE PIN
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session });
      if (pkcs is null)
      {
        return ExtraJsFunctions.LogExit((uint)0x190, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0xB3, ExtraJsFunctions.MyName()); //wrong
      }
      try
      {
        if (base64)
        {
          pkcs.ResetPinCR(sessions[session], Convert.FromBase64String(crKey), ExtraJsFunctions.Safe64Convert(newPin));
        }
        else
        {
          // crKey is always decoded as base64, whatever the flag says. The flag only affects
          // newPin.
          byte[] newPin_bytes = newPin == null ? null : ConvertUtils.Utf8StringToBytes(newPin);
          pkcs.ResetPinCR(sessions[session], Convert.FromBase64String(crKey), newPin_bytes);
        }
        return ExtraJsFunctions.LogExit((uint)0x0, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_ResetPINCR({session}) failed", e);
        return ExtraJsFunctions.LogExit((uint)e.RV, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// ChangeCRKey changes CR key (Challenge-Response key must be set before) with security officer (CKU_SO) privilege.
    /// </summary>
    /// <param name="session">Session to use for reset CR key</param>
    /// <param name="crKey">Challenge-response key (CR key) to verify</param>
    /// <param name="newCrKey">Challenge-response key (CR key) to set</param>
    /// <returns>Command result</returns>
    protected /*CK_RV*/uint C_ChangeCRKey(/*CK_SESSION_HANDLE*/ulong session, /*CK_BYTE[] base64*/string crKey, /*CK_BYTE[] base64*/string newCrKey)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { session });
      if (pkcs is null)
      {
        return ExtraJsFunctions.LogExit((uint)0x190, ExtraJsFunctions.MyName()); //not initialized
      }
      if (!sessions.ContainsKey(session))
      {
        return ExtraJsFunctions.LogExit((uint)0xB3, ExtraJsFunctions.MyName()); //wrong
      }
      try
      {
        // Both CR keys are always base64.
        pkcs.ChangeCRKey(sessions[session], Convert.FromBase64String(crKey), Convert.FromBase64String(newCrKey));

        return ExtraJsFunctions.LogExit((uint)0x0, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"ChangeCRKey({session}) failed", e);
        return ExtraJsFunctions.LogExit((uint)e.RV, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// Gets the value of a PKCS#11 slot property
    /// </summary>
    /// <param name="slot">Slot ID</param>
    /// <param name="property">Property to get</param>
    /// <returns>Command result + property value</returns>
    protected DataResult C_GetSlotProperty(/*CK_SLOT_ID*/ulong slot, /*boolean property (pcks11-helper only)*/string property)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { slot, property });
      if (p11lib is null)
      {
        return ExtraJsFunctions.LogExit(new DataResult { Rv = 0x190, Data = null }, ExtraJsFunctions.MyName()); //not initialized
      }
      ISlot s = GetSlot(slot);
      if (s is null)
      {
        return ExtraJsFunctions.LogExit(new DataResult { Rv = 0x3, Data = null }, ExtraJsFunctions.MyName());
      }
      try
      {
        // The guard tests p11lib but the call goes through pkcs; C_Initialize sets both together.
        byte[] res = pkcs.GetSlotProperty(s, property);
        return ExtraJsFunctions.LogExit(new DataResult { Rv = 0x0, Data = Convert.ToBase64String(res) }, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_GetSlotProperty({slot}, {property}) failed", e);
        return ExtraJsFunctions.LogExit(new DataResult { Rv = (uint)e.RV, Data = null }, ExtraJsFunctions.MyName());
      }
    }

    /// <summary>
    /// Initialize token with PPA initialization script and initial variables
    /// </summary>
    /// <param name="slot">Slot where initialize token</param>
    /// <param name="script">PPA initialization script</param>
    /// <param name="variables">Initial variables as object</param>
    /// <param name="base64">wether script and variables are Base64 or UTF8</param>
    /// <returns>Command result</returns>
    protected /*CK_RV*/uint C_InitTokenPPA(/*CK_SLOT_ID*/ulong slot, /*CK_UTF8CHAR[] or _BYTE[]*/string script, /*CK_UTF8CHAR[] or CK_BYTE[]*/string variables, bool base64 = false)
    {
      ExtraJsFunctions.LogEntry(ExtraJsFunctions.MyName(), new object[] { slot });
      if (pkcs is null)
      {
        return ExtraJsFunctions.LogExit((uint)0x190, ExtraJsFunctions.MyName()); //not initialized
      }
      ISlot s = GetSlot(slot);
      if (s is null)
      {
        return ExtraJsFunctions.LogExit((uint)0x3, ExtraJsFunctions.MyName());
      }
      try
      {
        // script is required in either encoding. variables may be null and is then passed on as
        // null.
        if (base64)
        {
          byte[] scriptBytes = Convert.FromBase64String(script);
          byte[] variablesBytes = variables == null ? null : Convert.FromBase64String(variables);
          pkcs.InitTokenPPA(s, scriptBytes, variablesBytes);
        }
        else
        {
          byte[] scriptBytes = ConvertUtils.Utf8StringToBytes(script);
          byte[] variablesBytes = variables == null ? null : ConvertUtils.Utf8StringToBytes(variables);
          pkcs.InitTokenPPA(s, scriptBytes, variablesBytes);
        }

        return ExtraJsFunctions.LogExit((uint)0x0, ExtraJsFunctions.MyName());
      }
      catch (Pkcs11Exception e)
      {
        Logger.Log.Error($"C_InitTokenPPA({slot}, {script}, {variables}, {base64}) failed", e);
        return ExtraJsFunctions.LogExit((uint)e.RV, ExtraJsFunctions.MyName());
      }
    }
    #endregion PKCS#11 functions

    protected virtual void Dispose(bool disposing)
    {
      // disposedValue makes p11lib be released at most once; repeated calls do nothing.
      if (!disposedValue)
      {
        if (!(p11lib is null))
        {
          p11lib.Dispose();
          p11lib = null;
        }
        disposedValue = true;
      }
    }

    ~Pkcs11Context()
    {
      // No cambie este código. Coloque el código de limpieza en el método "Dispose (bool disposing) ".
      Dispose(false);
    }

    public void Dispose()
    {
      // No cambie este código. Coloque el código de limpieza en el método "Dispose (bool disposing) ".
      Dispose(true);
      // Finalization is suppressed because the explicit call has already run the cleanup.
      GC.SuppressFinalize(this);
    }

    internal void SetupJSEngine(Engine engine)
    {
      // Every instance method whose name starts with C_, public or not, becomes a global script
      // function with the same name, bound to this instance. Renaming a method into or out of that
      // prefix changes what scripts can call. Helpers such as GetSlot stay hidden only because of
      // their names.
      GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)
              .Where(method => method.Name.StartsWith("C_"))
              .ToList().ForEach(method => engine.SetMethod(method, this));
      // CKF constants become global script values, so a script can pass CKF_SERIAL_SESSION |
      // CKF_RW_SESSION to C_OpenSession. The unboxing cast to uint requires each constant to be
      // declared uint; a constant of another type would throw InvalidCastException here.
      typeof(CKF).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy)
              .Where(field => field.IsLiteral)
              .ToList().ForEach(field => engine.SetValue(field.Name, (uint)field.GetValue(null)));

      //set constants as variables
      engine.SetEnumAsFields(typeof(CKR))
            .SetEnumAsFields(typeof(CKU))
            .SetEnumAsFields(typeof(CKM))
            .SetEnumAsFields(typeof(CKA))
            .SetEnumAsFields(typeof(CKO));
    }
  }
}
