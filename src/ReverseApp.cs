using System.Collections;

partial class ReverseApp
{

const int CLS_INTERFACE      = 403775588;

Hashtable      _mapClassifiers = new Hashtable();

/// <summary>
/// Gives the classifier of a full type name: made on first use, in the package that GetPackage
/// gives for that name, then found again for every later use in all the assemblies of the run. A
/// type with no full name (a generic parameter, an open generic type) gives null.
/// </summary>
private PD.OOM.Classifier GetClassifier( string aFullName, bool aIsInterface )
{
  if( aFullName == null ) return null;

  if( !_mapClassifiers.Contains(aFullName) )
  {
    string n;
    PD.BasePackage pkg = GetPackage( aFullName, out n );
    PD.OOM.Classifier c = (PD.OOM.Classifier)pkg.CreateObject( aIsInterface ? CLS_INTERFACE : CLS_CLASS, "", -1, true );
    c.Name = c.Code = n;
    _mapClassifiers[aFullName] = c;
  }
  return (PD.OOM.Classifier)_mapClassifiers[aFullName];
}

}
