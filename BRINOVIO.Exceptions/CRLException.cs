/*
 * Captures a snapshot of the host environment when the exception is constructed: machine, user,
 * OS, runtime version, working-set memory, current stack trace and, on NT-family Windows, the
 * user's domain. Read-only properties expose these values. Every constructor calls InitException
 * first, so any value a constructor sets must be assigned after that call. GetObjectData and the
 * serialization constructor use the same ten named keys, so a new field must be added to both.
 * Callers can append text through ExtraInfo and set an integer Number.
 */
using System;
using System.Text;
using System.Security;
using System.Security.Permissions;
using System.Runtime.Serialization;

namespace BRINOVIO.Exceptions
{

  /// <summary>
  /// Application specific exception class
  /// </summary>
  [Serializable()]
	public class CRLException : Exception
	{

    /// <summary>
    /// Stays zero unless a caller assigns Number or the value is restored by deserialization.
    /// </summary>
    private int iNumber;
    private string sMachineName = "";
    private string sUserName = "";
    private string sOSVersion = "";
    private string sEnvironmentStackTrace = "";
    private string sDomainName = "";
    private string sCLRVersion = "";
    private string sMemory = "";
    private string sMethodSig = "";
    private string sExtraInfo = "";

    public CRLException()
    {
      InitException();
    }

    public CRLException(string sExceptionMsg)
      : base(sExceptionMsg)
    {
      InitException();
    }

    public CRLException(string sExceptionMessage, Exception oException)
      : base(sExceptionMessage, oException)
    {
      InitException();
    }

    public CRLException(string sMethodSignature, string sExceptionMessage, Exception oException)
      : base(sExceptionMessage, oException)
    {
      InitException();
      // Must come after InitException, because InitException resets sMethodSig to an empty string.
      sMethodSig = sMethodSignature;
    }

    ///<param name="info">The computed serialization information for the exception.</param>
    ///<param name="context">The computed streaming context for the exception.</param>
    /// <exception cref="ArgumentNullException"><paramref name="info"/> is a null reference.</exception>
    /// <exception cref="System.Runtime.Serialization.SerializationException">The class name is a null reference or <see cref="Exception.HResult" /> is zero (0)</exception>
    protected CRLException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
      // InitException first captures the receiving process's environment. The reads below then
      // overwrite every captured value with the serialized values from the process that wrote the
      // exception.
      InitException();
      this.sMachineName = info.GetString("machineName");
      this.sUserName = info.GetString("userName");
      this.sOSVersion = info.GetString("osVersion");
      this.sEnvironmentStackTrace = info.GetString("environmentStackTrace");
      this.sDomainName = info.GetString("domainName");
      this.sCLRVersion = info.GetString("clrVersion");
      this.sMemory = info.GetString("memory");
      this.sMethodSig = info.GetString("methodSignature");
      this.sExtraInfo = info.GetString("extraInfo");
      this.iNumber = info.GetInt32("number");
    }

    private void InitException()
    {
      sMachineName = Environment.MachineName;
      sUserName = Environment.UserName;
      sOSVersion = Environment.OSVersion.ToString();
      sEnvironmentStackTrace = Environment.StackTrace;
      sCLRVersion = Environment.Version.ToString();
      // WorkingSet is in bytes, so a working set of 52428800 is stored as the text "52428800".
      sMemory = Environment.WorkingSet.ToString();
      sMethodSig = "";
      sExtraInfo = "";
      iNumber = 0;
      // On other platforms sDomainName keeps its empty initial value, because only this branch
      // assigns it.
      if (Environment.OSVersion.Platform == PlatformID.Win32NT)
      {
        sDomainName = Environment.UserDomainName;
      }
    }

    public String MachineName
    {
      get { return sMachineName; }
    }

    public String UserName
    {
      get { return sUserName; }
    }

    public String OSVersion
    {
      get { return sOSVersion; }
    }

    public String EnvironmentStackTrace
    {
      get { return sEnvironmentStackTrace; }
    }

    public String UserDomain
    {
      get { return sDomainName; }
    }

    public String CLRVersion
    {
      get { return sCLRVersion; }
    }

    public String Memory
    {
      get { return sMemory; }
    }

    public String MethodSignature
    {
      get { return sMethodSig; }
      set { sMethodSig = value; }
    }

    public String ExtraInfo
    {
      get { return sExtraInfo; }
      // Appends rather than replaces. Setting "A" and then "B" leaves "A", a newline, then "B".
      // Nothing here can clear earlier text.
      set
      {
        if (sExtraInfo.Length == 0)
        {
          sExtraInfo = value;
        }
        else
        {
          sExtraInfo = sExtraInfo + Environment.NewLine + value;
        }
      }
    }

    public int Number
    {
      get { return iNumber; }
      set { iNumber = value; }
    }

    /// <summary>
    /// Hides the inherited HResult with a get-only member. Code that holds the object as an
    /// Exception still binds to the base property.
    /// </summary>
    new public int HResult
    {
      get { return base.HResult; }
    }

    /// <summary>
    /// Under code access security, callers must hold the serialization formatter permission to
    /// extract this data.
    /// </summary>
    [SecurityPermissionAttribute(SecurityAction.Demand, SerializationFormatter = true)]
    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      info.AddValue("machineName", this.sMachineName, typeof(string));
      info.AddValue("userName", this.sUserName, typeof(string));
      info.AddValue("osVersion", this.sOSVersion, typeof(string));
      info.AddValue("environmentStackTrace", this.sEnvironmentStackTrace, typeof(string));
      info.AddValue("domainName", this.sDomainName, typeof(string));
      info.AddValue("clrVersion", this.sCLRVersion, typeof(string));
      info.AddValue("memory", this.sMemory, typeof(string));
      info.AddValue("methodSignature", this.sMethodSig, typeof(string));
      info.AddValue("extraInfo", this.sExtraInfo, typeof(string));
      info.AddValue("number", this.iNumber, typeof(int));
      // Lets Exception add its own message, inner exception and stack data, which the base
      // serialization constructor reads back.
      base.GetObjectData(info, context);
    }

  }

}
