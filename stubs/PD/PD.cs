// Stand-in for the modelling tool's COM automation library (namespaces PD and PD.OOM). The tool is a
// host program and is not rebuilt here: this is a plain in-memory version holding only the members
// ReverseApp calls. Objects are made by class id as children of the object asked, and every model
// made is printed to standard output as an indented tree when the process exits.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PD
{
  public interface Application
  {
    object CreateModel( int aKind, string aParams, int aFlags );
  }

  public class ApplicationClass : Application
  {
    ArrayList _models = new ArrayList();

    public ApplicationClass()
    {
      AppDomain.CurrentDomain.ProcessExit += delegate { foreach( BaseObject m in _models ) m.Print( "" ); };
    }

    // aParams reads "|Key=Value|Key=Value", kept as properties of the model.
    public object CreateModel( int aKind, string aParams, int aFlags )
    {
      BaseObject m = BaseObject.Make( aKind );
      foreach( string s in aParams.Split( new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries ) )
        m.Set( s.Substring( s.IndexOf( '=' ) + 1 ), s.Substring( 0, s.IndexOf( '=' ) ) );
      _models.Add( m );
      return m;
    }
  }

  public class BaseObject
  {
    internal string _kind;
    internal BaseObject _parent;
    internal ArrayList _children = new ArrayList();
    // Every property set, in the order first set, as the tree prints them.
    Dictionary<string, object> _props = new Dictionary<string, object>();

    public BaseObject() { _kind = GetType().Name; }

    internal static BaseObject Make( int aKind )
    {
      switch( aKind )
      {
        case 403775584: return new OOM.Model();
        case 403775585: return new BasePackage() { _kind = "Package" };
        case 403775587: return new OOM.Classifier() { _kind = "Class" };
        case 403775588: return new OOM.Classifier() { _kind = "Interface" };
        case 403775589: return new OOM.Attribute();
        case 403775590: return new OOM.Operation();
        case 403775591: return new OOM.Generalization();
        case 403775592: return new OOM.Realization();
        case 403775597: return new OOM.Parameter();
      }
      throw new COMException( "Unknown class id " + aKind );
    }

    internal T Get<T>( [CallerMemberName] string aName = null )
    {
      object v;
      return _props.TryGetValue( aName, out v ) ? (T)v : default(T);
    }

    internal void Set( object aValue, [CallerMemberName] string aName = null ) { _props[aName] = aValue; }

    internal BaseObject Add( BaseObject anObj )
    {
      anObj._parent = this;
      _children.Add( anObj );
      return anObj;
    }

    internal ArrayList Children( string aKind )
    {
      ArrayList r = new ArrayList();
      foreach( BaseObject o in _children ) if( o._kind == aKind ) r.Add( o );
      return r;
    }

    internal void Print( string anIndent )
    {
      string s = anIndent + _kind;
      foreach( KeyValuePair<string, object> p in _props )
      {
        BaseObject o = p.Value as BaseObject;
        s += " " + p.Key + "=" + ( o != null ? o._kind + ":" + o.Name : Convert.ToString( p.Value ).Replace( "\r\n", "\\r\\n" ) );
      }
      Console.WriteLine( s );
      foreach( BaseObject c in _children ) c.Print( anIndent + "  " );
    }

    public string Name       { get { return Get<string>(); } set { Set( value ); } }
    public string Code       { get { return Get<string>(); } set { Set( value ); } }
    public string Comment    { get { return Get<string>(); } set { Set( value ); } }
    public string Stereotype { get { return Get<string>(); } set { Set( value ); } }

    /// <summary>
    /// This stub ignores aParam, aPosition and anInit, so the new object is always appended last
    /// among the children and starts with no properties set, whereas the real library uses the
    /// position to place it and, when anInit is true, fills in default values.
    /// </summary>
    public object CreateObject( int aKind, string aParam, int aPosition, bool anInit ) { return Add( Make( aKind ) ); }

    // The package, or model, that holds this object.
    public object GetPackage()
    {
      BaseObject p = _parent;
      while( !( p is BasePackage ) ) p = p._parent;
      return p;
    }

    public void SetExtendedAttribute( string aName, object aValue ) { Set( aValue, aName ); }
  }

  public class IdentifiedObject : BaseObject
  {
    // A shortcut stands for this object inside aPackage.
    public object CreateShortcut( object aPackage, string aDiagram )
    {
      BaseObject s = ((BaseObject)aPackage).Add( new BaseObject() { _kind = "Shortcut", Name = Name } );
      s.Set( this, "Target" );
      return s;
    }
  }

  public class BasePackage : IdentifiedObject
  {
    static int _count;
    string _uol = "pkg" + ++_count;

    public ArrayList Packages { get { return Children( "Package" ); } }
    public string UOL { get { return _uol; } }
  }
}

namespace PD.OOM
{
  public class Model : BasePackage { }

  public class Classifier : IdentifiedObject
  {
    public string Visibility  { get { return Get<string>(); } set { Set( value ); } }
    public bool Final         { get { return Get<bool>(); } set { Set( value ); } }
    public bool Abstract      { get { return Get<bool>(); } set { Set( value ); } }
    public ArrayList Attributes { get { return Children( "Attribute" ); } }
    public ArrayList Operations { get { return Children( "Operation" ); } }
  }

  public class Attribute : BaseObject
  {
    public string Visibility  { get { return Get<string>(); } set { Set( value ); } }
    public bool Static        { get { return Get<bool>(); } set { Set( value ); } }
    public bool Persistent    { get { return Get<bool>(); } set { Set( value ); } }
    public bool Derived       { get { return Get<bool>(); } set { Set( value ); } }
    public string Frozen      { get { return Get<string>(); } set { Set( value ); } }
    public string Multiplicity { get { return Get<string>(); } set { Set( value ); } }
    public string DataType    { get { return Get<string>(); } set { Set( value ); } }
    public bool UseQualifiedDataType { get { return Get<bool>(); } set { Set( value ); } }
    public BaseObject DataTypeObject { get { return Get<BaseObject>(); } set { Set( value ); } }
  }

  public class Operation : BaseObject
  {
    public string Visibility  { get { return Get<string>(); } set { Set( value ); } }
    public bool Static        { get { return Get<bool>(); } set { Set( value ); } }
    public bool Final         { get { return Get<bool>(); } set { Set( value ); } }
    public bool Abstract      { get { return Get<bool>(); } set { Set( value ); } }
    public bool Array         { get { return Get<bool>(); } set { Set( value ); } }
    public bool Automatic     { get { return Get<bool>(); } set { Set( value ); } }
    public string ReturnType  { get { return Get<string>(); } set { Set( value ); } }
    public bool UseQualifiedDataType { get { return Get<bool>(); } set { Set( value ); } }
    public BaseObject ReturnTypeObject { get { return Get<BaseObject>(); } set { Set( value ); } }
    public BaseObject InfluentObject { get { return Get<BaseObject>(); } set { Set( value ); } }
    public ArrayList Parameters { get { return Children( "Parameter" ); } }
  }

  public class Parameter : BaseObject
  {
    public bool Array         { get { return Get<bool>(); } set { Set( value ); } }
    public string ParameterType { get { return Get<string>(); } set { Set( value ); } }
    public string DataType    { get { return Get<string>(); } set { Set( value ); } }
    public bool UseQualifiedDataType { get { return Get<bool>(); } set { Set( value ); } }
    public BaseObject DataTypeObject { get { return Get<BaseObject>(); } set { Set( value ); } }
  }

  public class Generalization : BaseObject
  {
    public BaseObject ParentObject { get { return Get<BaseObject>(); } set { Set( value ); } }
    public BaseObject ChildObject  { get { return Get<BaseObject>(); } set { Set( value ); } }
  }

  public class Realization : BaseObject
  {
    public BaseObject Interface { get { return Get<BaseObject>(); } set { Set( value ); } }
    public BaseObject Class     { get { return Get<BaseObject>(); } set { Set( value ); } }
  }
}
