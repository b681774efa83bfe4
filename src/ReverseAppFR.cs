/*
 * Reads .NET assemblies by reflection and builds from them one model created with
 * "Language=C#|Diagram=ClassDiagram" through PD.Application. Main turns the command line into a
 * list of assembly paths and two flags, creates a single ReverseApp, and calls ProcessAssembly on
 * each path, so every assembly lands in the same model. ProcessAssembly maps each class or
 * interface to a classifier inside packages built from its namespace by GetPackage, then adds its
 * parents, methods, constructors, properties, fields and events in that order. The order matters:
 * properties tag operations already made for their accessors, and fields fold into properties
 * already made. Delegate types instead become operations on one holder class per package, cached
 * in _mapDelegates.
 */
using System;
using System.Collections;
using System.Reflection;

partial class ReverseApp
{

const string USAGE     =  "Utilisation: ReverseApp [-all | -public] {assembly name}";

/// <summary>
/// Stereotype strings. AddProperty sets ST_PROPERTY, and AddAttribute later searches for it to find
/// properties that a backing field can fold into.
/// </summary>
const string ST_PROPERTY  = "Property";
const string ST_INDEXER   = "Indexer";
const string ST_DELEGATE  = "delegate";
const string ST_SETTER    = "Setter";
const string ST_GETTER    = "Getter";
const string ST_CONSTRUCTOR = "constructor";
const string ST_EVENT     = "event";
const string NAME_DELEGATE = "delegate_class";

/// <summary>
/// Kind codes passed unchanged to CreateModel and CreateObject to pick which model element gets
/// created.
/// </summary>
const int CLS_MODEL          = 403775584;
const int CLS_PACKAGE        = 403775585;
const int CLS_CLASS          = 403775587;
const int CLS_ATTRIBUTE      = 403775589;
const int CLS_OPERATION      = 403775590;
const int CLS_GENERALIZATION = 403775591;
const int CLS_REALIZATION    = 403775592;
const int CLS_PARAMETER      = 403775597;

PD.Application _app;
PD.OOM.Model   _mdl;
bool _bAllTypes;
bool _bDebug;
/// <summary>
/// Maps each package to its single delegate holder class, so AddDelegate creates that class once
/// per package and reuses it afterwards.
/// </summary>
Hashtable      _mapDelegates;

static public void Main(string[] args)
{
  string[] libraries = { "System.dll",
                         "System.Configuration.Install.dll",
                         "System.Data.dll",
                         "System.Design.dll",
                         "System.DirectoryServices.dll",
                         "System.Drawing.Design.dll",
                         "System.Drawing.dll",
                         "System.EnterpriseServices.dll",
                         "System.Management.dll",
                         "System.Messaging.dll",
                         "System.Runtime.Remoting.dll",
                         "System.Runtime.Serialization.Formatters.Soap.dll",
                         "System.Security.dll",
                         "System.ServiceProcess.dll",
                         "System.Web.dll",
                         "System.Web.RegularExpressions.dll",
                         "System.Web.Services.dll",
                         "System.Windows.Forms.dll",
                         "System.XML.dll" };
  // ba becomes _bAllTypes and bd becomes _bDebug. If both "-all" and "-public" are given,
  // whichever comes last wins.
  bool ba = false, bd = false;

  // With no arguments, only the usage text is printed and no application connection is opened.
  if( args.GetLength(0) == 0 )
    { Console.WriteLine(USAGE); return; }

  ArrayList al = new ArrayList();
  // An argument that is not a known switch counts as an assembly path, and "-library" appends the
  // whole standard list above. Help switches return before any connection is made, even when paths
  // are also given.
  foreach( string arg in args )
    if( arg == "-all" ) ba = true;
    else if( arg == "-public" ) ba = false;
    else if( arg == "-library" ) al.AddRange(libraries);
    else if( arg == "-debug" ) bd = true;
    else if( arg == "?" || arg == "-help" || arg == "-aide" ) { Console.WriteLine(USAGE); return; }
    else al.Add(arg);

  ReverseApp x;
  try               { x = new ReverseApp(ba,bd); }
  catch(  System.Runtime.InteropServices.COMException e ) 
                    { Console.WriteLine( "*** connexion impossible à PowerAMC: \"{0}\"", e.Message );
                      return;
                    }

  // Assemblies are read one after another into the same model, so classifiers and packages created
  // for one assembly are reused by the next.
  foreach( string _s in al ) x.ProcessAssembly(_s);

  x.Close();
}

private ReverseApp( bool bAllTypes, bool bDebug )
{
  _app = new PD.ApplicationClass();  
  // One model is created per run and named "Reverse". Every package, classifier and link made
  // later lives under it.
  _mdl = (PD.OOM.Model)_app.CreateModel( CLS_MODEL,
                                         "|Language=C#|Diagram=ClassDiagram", 0 );
  _mdl.Name = _mdl.Code = "Reverse";
  _bAllTypes = bAllTypes;
  _bDebug = bDebug;
  _mapDelegates = new Hashtable();
}

private void Close()
{
  _mdl = null;
  _app = null;
}

private PD.BasePackage GetPackage( string aFullName, out string aName )
{
  // Only '.' separates segments, so the last segment becomes aName and the rest are namespace
  // levels. For "System.Collections.Hashtable", aName is "Hashtable" and the packages are System,
  // then Collections. A nested type name such as "A.B+C" yields "B+C" under package A.
  ArrayList arr = new ArrayList(aFullName.Split('.'));
  aName = (string)arr[arr.Count-1];

  // A name with no namespace belongs directly in the model root.
  if( arr.Count == 1 ) return _mdl;
  arr.RemoveAt( arr.Count-1 );

  PD.BasePackage pkg = _mdl, t;
  // Walks down one level per segment, reusing a child package whose Code matches and creating one
  // only when none exists, so repeated calls never duplicate packages.
  foreach( string agrp in arr )
  {
    bool b = false;
    foreach( PD.BasePackage p in pkg.Packages )
      if( p.Code == agrp )
      {
        pkg = p;
        b = true;
        break;
      }
    if( !b )
    {
      t = (PD.BasePackage)pkg.CreateObject( CLS_PACKAGE, "", -1, true );
      t.Name = t.Code = agrp;
      pkg = t;
    }
  }

  return pkg;
}

// true pour int, bool etc...
// changements de nom pour le formattage 
private bool HasShortTypeName( string aName, out string aShortName )
{
  // Covers fourteen System primitive names. Any other name comes back unchanged with false, and
  // callers then treat it as a class, interface or plain text type.
  if( aName == "System.Boolean" )       { aShortName = "bool";   return true; }
  else if( aName == "System.Byte" )     { aShortName = "byte";   return true; }
  else if( aName == "System.Char" )     { aShortName = "char";   return true; }
  else if( aName == "System.Decimal" )  { aShortName = "decimal";return true; }
  else if( aName == "System.Double" )   { aShortName = "double"; return true; }
  else if( aName == "System.Int16" )    { aShortName = "short";  return true; }
  else if( aName == "System.Int32" )    { aShortName = "int";    return true; }
  else if( aName == "System.Int64" )    { aShortName = "long";   return true; }
  else if( aName == "System.SByte" )    { aShortName = "sbyte";  return true; }
  else if( aName == "System.Single" )   { aShortName = "float";  return true; }
  else if( aName == "System.UInt16" )   { aShortName = "ushort"; return true; }
  else if( aName == "System.UInt32" )   { aShortName = "uint";   return true; }
  else if( aName == "System.UInt64" )   { aShortName = "ulong";  return true; }
  else if( aName == "System.Void" )     { aShortName = "void";   return true; }
  else                                  { aShortName = aName;    return false; }
}

private PD.BasePackage GetParentPackage( PD.BaseObject anObj )
  { return (PD.BasePackage)anObj.GetPackage(); }

private PD.BaseObject PrepareForLink( PD.IdentifiedObject aTargetObject, PD.BaseObject aLocalObject )
{
  PD.BasePackage pkg1 = GetParentPackage(aTargetObject),
                 pkg2 = GetParentPackage(aLocalObject);

  // Packages are compared by UOL; a link to an object in another package goes through a shortcut
  // created in the local object's package, while one in the same package uses the object directly.
  if( pkg1.UOL != pkg2.UOL )
    return (PD.BaseObject)aTargetObject.CreateShortcut( pkg2, "" );
  else return aTargetObject;
}

private void AddParent( string aParentName, PD.BasePackage aPkg, 
                        PD.OOM.Classifier aClassifier, bool aIsParentInterface, bool aIsInterface )
{
  // A null result prints a message and creates no link.
  PD.OOM.Classifier parent = GetClassifier( aParentName, aIsParentInterface );
  if( parent == null ) Console.WriteLine( "*** classificateur \"{0}\" non attaché à son parent (inner) \"{1}\"", aClassifier.Name, aParentName );

  else if( aIsParentInterface && !aIsInterface )
  {
    PD.OOM.Realization x = (PD.OOM.Realization)aPkg.CreateObject( CLS_REALIZATION, "", -1, true );
    x.Interface = PrepareForLink( parent, aClassifier );
    x.Class = aClassifier;
  }

  else
  {
    PD.OOM.Generalization x = (PD.OOM.Generalization)aPkg.CreateObject( CLS_GENERALIZATION, "", -1, true );
    x.ParentObject = PrepareForLink( parent, aClassifier );
    x.ChildObject = aClassifier;
  }
}

private void AddAttribute( PD.OOM.Classifier aClassifier, FieldInfo aField, string aClassName )
{
  // A field named "_X" that matches an existing property X is not added as its own attribute. It
  // only marks that property as not derived, for example "_Count" beside property Count. This
  // works only because ProcessAssembly adds properties before fields.
  if( aField.Name.Substring(0,1) == "_" )
    foreach( PD.OOM.Attribute _a in aClassifier.Attributes )
      if( _a.Stereotype == ST_PROPERTY && aField.Name == "_"+_a.Code )
      { _a.Derived = false;
        return;
      }

  PD.OOM.Attribute a = (PD.OOM.Attribute)aClassifier.CreateObject( CLS_ATTRIBUTE, "", -1, true );
  a.Name = a.Code = aField.Name;

                // Visibility codes: public "+", private "-", any family (protected) variant "#",
                // anything else (assembly only) "*".
                if( aField.IsPublic )  a.Visibility = "+";
  else if( aField.IsPrivate )          a.Visibility = "-";
  else if( aField.IsFamily || 
           aField.IsFamilyOrAssembly || 
           aField.IsFamilyAndAssembly ) a.Visibility = "#";
  else                                  a.Visibility = "*";
  a.Static = aField.IsStatic;
  a.Persistent = !aField.IsNotSerialized;

  Type t = aField.FieldType;
  // Only one array level is stripped, so the element type of int[][] is still int[].
  if( t.IsArray )
  {
      a.Multiplicity = "*";
      t = t.GetElementType();
  }

  string s;
  // Resolves the type three ways. Primitives get their short keyword. Classes and interfaces get a
  // link to a classifier, through a shortcut when it sits in another package. Other value types
  // such as structs and enums keep their full name as plain text.
  if( HasShortTypeName( t.FullName, out s ) ) a.DataType = s;
  else if( t.IsClass || t.IsInterface )
  {
    PD.OOM.Classifier c = GetClassifier( t.FullName, t.IsInterface );
    a.UseQualifiedDataType = false;     
    a.DataTypeObject = PrepareForLink( c, a );
  }
  else 
  {
    a.DataType = t.FullName;
  }
}
  
private void AddProperty( PD.OOM.Classifier aClassifier, PropertyInfo aProperty, string aClassName )
{
  // Any same-named attribute blocks the new one. Overloaded indexers all share a single name, so
  // only the first is kept.
  foreach( PD.OOM.Attribute _a in aClassifier.Attributes )
    if( _a.Name == aProperty.Name )
    {
      Console.WriteLine( "*** propriété 'doublon' ignoré \"{0}\" sur \"{1}\" ({2} contre {3})", 
                        aProperty.Name, aClassName, aProperty.PropertyType.Name, _a.DataType );
      return;
    }

  bool bIsIndexer = false;
  if( aProperty.GetIndexParameters().GetLength(0) != 0 ) bIsIndexer = true;

  PD.OOM.Attribute a = (PD.OOM.Attribute)aClassifier.CreateObject( CLS_ATTRIBUTE, "", -1, true );
  a.Name = a.Code = aProperty.Name;
  a.Stereotype = ( bIsIndexer ? ST_INDEXER : ST_PROPERTY  );
  // Properties are recorded as private derived attributes. AddAttribute may later clear Derived if
  // it finds a matching backing field.
  a.Visibility = "-";
  a.Derived = true;

  Type t = aProperty.PropertyType;
  if( t.IsArray )
  {
      a.Multiplicity = "*";
      t = t.GetElementType();
  }
  // Unlike fields, this skips HasShortTypeName, so an int property gets DataType "System.Int32".
  if( t.IsClass || t.IsInterface )
  {
    PD.OOM.Classifier c = GetClassifier( t.FullName, t.IsInterface );
    a.UseQualifiedDataType = false;
    a.DataTypeObject = PrepareForLink( c, a );
  }
  else a.DataType = t.FullName;

  // Frozen codes: "C" for read and write, "R" for read only, "A" for write only, "F" for neither.
  if( aProperty.CanRead )
    if( aProperty.CanWrite ) a.Frozen = "C";
    else a.Frozen = "R";
  else 
    if( aProperty.CanWrite ) a.Frozen = "A";
    else a.Frozen = "F";

  // Tags operations already created from t.GetMethods() whose code equals the accessor name, such
  // as "get_Count". An accessor that GetMethods did not return has no operation, so nothing is
  // tagged.
  if( aProperty.CanRead ) 
  {
    MethodInfo m = aProperty.GetGetMethod( true );
    string s = m.Name;
    foreach( PD.OOM.Operation o in aClassifier.Operations )
      if( o.Code == s )
      {
        o.Automatic = true;
        o.InfluentObject = a;
        o.Stereotype = ST_GETTER;
      }
  }

  if( aProperty.CanWrite ) 
  {
    MethodInfo m = aProperty.GetSetMethod( true );
    string s = m.Name;
    // Setters must also have exactly one parameter, so indexer setters, which take the index as
    // well, are never tagged.
    foreach( PD.OOM.Operation o in aClassifier.Operations )
      if( o.Code == s && o.Parameters.Count == 1 )
      {
        o.Stereotype = ST_SETTER;
        o.Automatic = true;
        o.InfluentObject = a;
      }
  }
}

private void AddParameter( PD.OOM.Operation aMethod, ParameterInfo aParam, string aMethodName )
{
  PD.OOM.Parameter p = (PD.OOM.Parameter)aMethod.CreateObject( CLS_PARAMETER, "", -1, true );
  string t;

  // Out parameters are also by-reference but stay "O". Only plain ref parameters become "IO".
  if( aParam.IsOut ) t = "O";
  else t = "I";

  Type et = aParam.ParameterType;
  // The by-reference wrapper is removed before the array check, so for "ref int[] x" the parameter
  // becomes an array of int.
  if( et.IsByRef ) 
  { if( t == "I" ) t = "IO";
    et = et.GetElementType();
  }

  if( et.IsArray )
  {
    p.Array = true;
    et = et.GetElementType();
  }

  string s;
  if( HasShortTypeName( et.FullName, out s ) ) p.DataType = s;
  else if( et.IsClass || et.IsInterface )
  {
    PD.OOM.Classifier c = GetClassifier( et.FullName, et.IsInterface );
    p.UseQualifiedDataType = false;
    p.DataTypeObject = PrepareForLink( c, p );
  }
  else 
  {
    p.DataType = et.FullName;
  }
  p.ParameterType = t;
  p.Name = p.Code = aParam.Name;
}

private PD.OOM.Operation AddMethod( PD.OOM.Classifier aClass, MethodBase aMethod, string aClassName, string aForcedName )
{
  PD.OOM.Operation o = (PD.OOM.Operation)aClass.CreateObject( CLS_OPERATION, "", -1, true );
  o.Static = aMethod.IsStatic;

                if( aMethod.IsPublic )  o.Visibility = "+";
  else if( aMethod.IsPrivate )          o.Visibility = "-";
  else if( aMethod.IsFamily || 
           aMethod.IsFamilyOrAssembly || 
           aMethod.IsFamilyAndAssembly )o.Visibility = "#";
  else                                  o.Visibility = "*";
  o.Final = aMethod.IsFinal;
  // Virtual is stored only as an extended attribute. Abstract is set only for class members,
  // because reflection also reports interface methods as abstract.
  if( aMethod.IsVirtual ) o.SetExtendedAttribute( "C#.virtual", "true" );
  if( aMethod.IsAbstract && aMethod.DeclaringType.IsClass ) o.Abstract = true;

  // Parameters are created before the return type and the name are set.
  foreach( ParameterInfo p in aMethod.GetParameters() )
    this.AddParameter( o, p, aClassName + "::" + aMethod.Name );

  if( !aMethod.IsConstructor )
  {
    // This cast holds because every MethodBase that is not a constructor here is a MethodInfo.
    MethodInfo mi = (MethodInfo)aMethod;
    Type t = mi.ReturnType;
    if( t.IsArray )
    {
      o.Array = true;
      t = t.GetElementType();
    }
    string s;
    if( HasShortTypeName( t.FullName, out s ) ) o.ReturnType = s;
    else if( t.IsClass || t.IsInterface )
    {
      PD.OOM.Classifier c = GetClassifier( t.FullName, t.IsInterface );
      o.UseQualifiedDataType = false;
      o.ReturnTypeObject = PrepareForLink( c, o );
    }
    else 
    {
      o.ReturnType = t.FullName;
    }
  }

  // A constructor is named after its declaring type, has an empty return type and is bound to the
  // class. Otherwise aForcedName, when given, replaces the reflected name; AddDelegate uses it so
  // Invoke is named after the delegate.
  if( aMethod.IsConstructor ) { o.Stereotype = ST_CONSTRUCTOR; o.ReturnType = ""; o.Code = o.Name = aMethod.DeclaringType.Name;
                                o.InfluentObject = aClass; o.Automatic = true; }
  else if( aForcedName == null ) o.Code = o.Name = aMethod.Name;
  else                         o.Code = o.Name = aForcedName;

  return o;
}

private void AddEvent( PD.OOM.Classifier aClass, EventInfo anEvent, string aClassName )
{
  // Every event becomes a public operation. Its handler delegate is kept only by full name, not as
  // a link.
  PD.OOM.Operation o = (PD.OOM.Operation)aClass.CreateObject( CLS_OPERATION, "", -1, true );
  o.Stereotype = ST_EVENT;
  o.Name = o.Code = anEvent.Name;
  o.Visibility = "+";

  // le mettre en extended
  Type d = anEvent.EventHandlerType;
  o.SetExtendedAttribute( "C#.DelegateName", d.FullName );
}

private void AddDelegate( Type aType )
{
  string s;
  // The holder lives in the delegate's own namespace package. For System.EventHandler, package
  // System gets an operation EventHandler on its holder class, with Invoke's parameters and return
  // type.
  PD.BasePackage pkg = GetPackage( aType.FullName, out s );

  if( !_mapDelegates.Contains(pkg) )
  {
    PD.OOM.Classifier c = (PD.OOM.Classifier)pkg.CreateObject( CLS_CLASS, "", -1, true );
    c.Stereotype = ST_DELEGATE;
    c.Name = c.Code = NAME_DELEGATE;
    _mapDelegates[pkg] = c;
  }
  PD.OOM.Classifier cls = (PD.OOM.Classifier)_mapDelegates[pkg];

  MethodInfo m = aType.GetMethod( "Invoke" );
  // A failing delegate is skipped. Its exception is shown only with -debug.
  try { AddMethod( cls, m, "delegate " + aType.FullName, aType.Name );}
  catch( Exception e ) { if( _bDebug ) Console.WriteLine( "*** exception dans AddMethod(\"{1}\") \"{0}\"", e.ToString(), m.ToString() ); }
}
  
private void ProcessAssembly( string aName )
{
  Assembly ass;
  
  // Only FileNotFoundException is handled here. Other load failures are not caught in this method.
  try {ass = Assembly.LoadFrom( aName ); Console.WriteLine( "... traitement de l'assembly \"{0}\"", aName );}
  catch( System.IO.FileNotFoundException ) { Console.WriteLine( "... chargement impossible de l'assembly \"{0}\"", aName ); return; }

// Each loaded assembly appends one line to the model comment, listing its path and full assembly
// name.
_mdl.Comment += aName + " (" + ass.GetName() + ")\r\n";
  
  Type[] types;

  // -all reads every type, including non-public ones; otherwise only exported types are read.
  // A type that can't be loaded is left out and the others are read.
  try { if( _bAllTypes ) types = ass.GetTypes(); else types = ass.GetExportedTypes(); }
  catch( ReflectionTypeLoadException e ) { types = Array.FindAll( e.Types, x => x != null ); }

  foreach( Type t in types )
  {
    Console.WriteLine( "...   " + t.FullName );

    try 
    {
    bool bInterface = t.IsInterface;
    bool bClass = t.IsClass;
    
    // Structs and enums are neither classes nor interfaces, so they are skipped and appear only as
    // text data types.
    if( !bInterface && !bClass ) continue ;
    
    // Delegate types are sent to AddDelegate and never get a classifier of their own.
    if( t.BaseType != null && t.IsSubclassOf(typeof(Delegate)) )
    { 
      AddDelegate(t);
      continue;
    }
  
    
    PD.OOM.Classifier c = GetClassifier( t.FullName, bInterface );
    // A nested public type reports IsPublic as false, so it gets "*".
    if( t.IsPublic ) c.Visibility = "+"; else c.Visibility = "*";
    if( t.IsSealed ) c.Final = true;
    if( bClass && t.IsAbstract ) c.Abstract = true;

    string n;
    PD.BasePackage pkg = GetPackage( t.FullName, out n );

    // type de base
    if( t.BaseType != null && t.BaseType.FullName != "System.Object" ) 
      try{ AddParent( t.BaseType.FullName, pkg, c, t.BaseType.IsInterface, bInterface ); }
      catch( Exception e ) { if( _bDebug ) Console.WriteLine( "*** exception dans AddParent \"{0}\"", e.ToString() ); }

    // interfaces de base
    foreach( Type i in t.GetInterfaces() )
      try{ AddParent( i.FullName, pkg, c, i.IsInterface, bInterface ); }
      catch( Exception e ) { if( _bDebug ) Console.WriteLine( "*** exception dans AddParent(interface) \"{0}\"", e.ToString() ); }

    // methodes
    foreach( MethodInfo m in t.GetMethods() )
      try { AddMethod( c, m, t.FullName, null );}
      catch( Exception e ) { if( _bDebug ) Console.WriteLine( "*** exception dans AddMethod(\"{1}\") \"{0}\"", e.ToString(), m.ToString() ); }

    // constructeurs
    foreach( ConstructorInfo i in t.GetConstructors() )
      try { AddMethod( c, i, t.FullName, null );}
      catch( Exception e ) { if( _bDebug ) Console.WriteLine( "*** exception dans AddConstructor \"{0}\"", e.ToString() ); }
    
    // Properties
    foreach( PropertyInfo i in t.GetProperties() )
      try { AddProperty( c, i, t.FullName );}
      catch( Exception e ) { if( _bDebug ) Console.WriteLine( "*** exception dans AddProperty \"{0}\"", e.ToString() ); }

    // champs
    foreach( FieldInfo f in t.GetFields() )
      try { AddAttribute( c, f, t.FullName );}
      catch( Exception e ) { if( _bDebug ) Console.WriteLine( "*** exception dans AddAttribute \"{0}\"", e.ToString() ); }

    // evenements
    foreach( EventInfo e in t.GetEvents() )
      try { AddEvent( c, e, t.FullName );}
      catch( Exception e2 ) { if( _bDebug ) Console.WriteLine( "*** exception dans AddEvent \"{0}\"", e2.ToString() ); }
    }
    catch( TypeLoadException e ) { if( _bDebug ) Console.WriteLine( "...    impossible de créer le type " + t.FullName + " avec le message d'exception " + e.Message ); } 
  }
}

}
