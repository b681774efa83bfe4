/*
 * Each test checks the console output of ReverseApp. Most tests share one run against Sample.dll,
 * which is started lazily on first use, while tests that need other flags or another folder start
 * their own process. Block cuts one object and its subtree out of the printed tree by indentation,
 * and Count counts matches, so assertions can be scoped to one package or class. The expected
 * strings follow the exact property order printed, which is the order each property was first set,
 * so changing the order of assignments in ReverseApp breaks them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Each test starts the built ReverseApp.exe under mono, as a user does, and reads what it prints:
// its own lines, then the model tree that the stand-in in stubs/PD prints at exit.
public class ReverseAppTests
{
  /// <summary>
  /// Four levels up from the test binary's folder: for a binary in tests/bin/Debug/x/ this is the
  /// repository root, under which the two Debug/net48 builds below must already exist.
  /// </summary>
  static readonly string Root = Path.GetFullPath( Path.Combine( AppContext.BaseDirectory, "../../../.." ) );
  static readonly string Exe = Path.Combine( Root, "src/bin/Debug/net48/ReverseApp.exe" );
  static readonly string SampleDll = Path.Combine( Root, "tests/Sample/bin/Debug/net48/Sample.dll" );
  /// <summary>
  /// The main run happens once, on first access, and its output is reused by every test reading
  /// Reversed.Value, so those tests do not each start mono.
  /// </summary>
  static readonly Lazy<string> Reversed = new Lazy<string>( () => Run( Root, SampleDll ) );

  static string Run( string aFolder, params string[] args )
  {
    ProcessStartInfo psi = new ProcessStartInfo( "mono" ) { WorkingDirectory = aFolder, RedirectStandardOutput = true };
    // Makes Mono match file paths without regard to case or separator, which the framework-folder
    // test relies on for names like System.XML.dll.
    psi.Environment["MONO_IOMAP"] = "all";
    psi.ArgumentList.Add( Exe );
    foreach( string a in args ) psi.ArgumentList.Add( a );
    using( Process p = Process.Start( psi ) )
    {
      // The output is read to its end before waiting. The model tree is only printed when the
      // process exits, and waiting first could block on a full output pipe. Standard error is not
      // redirected, so it never takes part in the comparisons.
      string s = p.StandardOutput.ReadToEnd();
      p.WaitForExit();
      return s;
    }
  }

  // The line of the first object printed as aHead, with the lines of all the objects below it.
  static string Block( string anOutput, string aHead )
  {
    string[] lines = anOutput.Split( '\n' );
    // The first line whose text, after its indentation, starts with aHead. For example, "    Class
    // Code=Shape ..." matches with an indent of 4.
    int i = Array.FindIndex( lines, l => l.TrimStart().StartsWith( aHead ) );
    Assert.True( i >= 0, "no line " + aHead );
    int indent = lines[i].IndexOf( aHead );
    // Keeps the head line, then following lines only while they are indented deeper. With a head
    // at 4, children at 6 are kept, and the next sibling at 4 or a blank line stops the block.
    return string.Join( "\n", lines.Skip( i ).TakeWhile( ( l, k ) => k == 0 || l.Length - l.TrimStart().Length > indent ) );
  }

  /// <summary>
  /// Splitting on aPart gives one more piece than there are matches, so "a,b,c" split on "," gives
  /// 3 pieces and a count of 2. A trailing space in aPart keeps "String " from also matching longer
  /// names.
  /// </summary>
  static int Count( string aText, string aPart ) { return aText.Split( aPart ).Length - 1; }

  [Fact]
  public void HelpPrintsUsageAndStops()
  {
    // Equality, not containment: with no argument or with -aide, nothing but this line may be
    // printed, so no model tree may follow it.
    const string usage = "Utilisation: ReverseApp [-all | -public] {assembly name}\n";
    Assert.Equal( usage, Run( Root ) );
    Assert.Equal( usage, Run( Root, SampleDll, "-aide" ) );
  }

  [Fact]
  public void ReverseBuildsOneCSharpModelFromTheAssembly()
  {
    string o = Reversed.Value;
    Assert.Contains( "... traitement de l'assembly \"" + SampleDll + "\"", o );
    // Each type read is listed on its own progress line by its full name.
    Assert.Contains( "...   Sample.Extra.Circle\n", o );
    Assert.Contains( "Model Language=C# Diagram=ClassDiagram Code=Reverse Name=Reverse Comment=" + SampleDll + " (Sample, Version=1.0.0.0", o );
    Assert.Contains( "Class Code=Square Name=Square", Block( o, "Package Code=Sample" ) );
  }

  [Fact]
  public void PackagesAndClassifiersAreMadeOncePerNameAndTypeKind()
  {
    string o = Reversed.Value;
    // Sample is named by both Sample.Shape and Sample.Extra.Circle, and String by many members,
    // yet each must appear exactly once.
    Assert.Equal( 1, Count( o, "Package Code=Sample " ) );
    Assert.Equal( 1, Count( o, "Package Code=System " ) );
    Assert.Contains( "Class Code=Circle", Block( o, "Package Code=Extra" ) );
    Assert.Equal( 1, Count( o, "Class Code=String " ) );
    Assert.Equal( 1, Count( o, "Class Code=Shape " ) );
    // Each of these lines ends right after its flags, so Abstract and Final appear only on the
    // classes where they are true.
    Assert.Contains( "Interface Code=IShape Name=IShape Visibility=+\n", o );
    Assert.Contains( "Class Code=Shape Name=Shape Visibility=+ Abstract=True\n", o );
    Assert.Contains( "Class Code=Square Name=Square Visibility=+ Final=True\n", o );
    // Struct, enum and internal types of the sample must not appear without -all.
    Assert.DoesNotContain( "Code=Point ", o );
    Assert.DoesNotContain( "Code=Color ", o );
    Assert.DoesNotContain( "Hidden", o );
  }

  [Fact]
  public void ParentsBecomeGeneralizationsOrRealizations()
  {
    string o = Reversed.Value;
    Assert.Contains( "Realization Interface=Interface:IShape Class=Class:Shape", o );
    Assert.Contains( "Generalization ParentObject=Interface:IShape ChildObject=Interface:INamed", o );
    // Box<T> implements IComparable<T> over its own parameter. That parent has no full name, so it
    // is reported with an empty name.
    Assert.Contains( "*** classificateur \"Box`1\" non attaché à son parent (inner) \"\"", o );
  }

  [Fact]
  public void ALinkAcrossPackagesEndsOnAShortcutInTheLinkingPackage()
  {
    string o = Reversed.Value, extra = Block( o, "Package Code=Extra" );
    // Six spaces place the shortcut directly under Extra: the model is at 0, Sample at 2, Extra at
    // 4, and Extra's children at 6.
    Assert.Contains( "\n      Shortcut Name=Shape Target=Class:Shape", extra );
    Assert.Contains( "Generalization ParentObject=Shortcut:Shape ChildObject=Class:Circle", extra );
    Assert.Contains( "Realization Interface=Shortcut:INamed Class=Class:Circle", extra );
    Assert.Equal( 1, Count( o, "Shortcut Name=Shape " ) );
    // String is used from the sample packages, so its shortcuts belong there and not in the
    // package that holds String itself.
    Assert.DoesNotContain( "Shortcut", Block( o, "Package Code=System" ) );
    Assert.Contains( "Generalization ParentObject=Class:Shape ChildObject=Class:Square", o );
  }

  [Fact]
  public void MethodsAndConstructorsBecomeOperations()
  {
    string shape = Block( Reversed.Value, "Class Code=Shape" );
    Assert.Contains( "Operation Static=False Visibility=+ Final=False C#.virtual=true Abstract=True ReturnType=double Name=Area", shape );
    Assert.Contains( "Operation Static=True Visibility=+ Final=False ReturnType=int Name=Count", shape );
    string describe = Block( shape, "Operation Static=False Visibility=+ Final=False C#.virtual=true UseQualifiedDataType=False ReturnTypeObject=Shortcut:String Name=Describe" );
    Assert.Contains( "Parameter DataType=int ParameterType=O Code=aCount", describe );
    Assert.Contains( "Parameter UseQualifiedDataType=False DataTypeObject=Shortcut:String ParameterType=IO Code=aText", describe );
    Assert.Contains( "Parameter Array=True DataType=int ParameterType=I Code=aValues", describe );
    Assert.DoesNotContain( "Abstract", Block( Reversed.Value, "Interface Code=IShape" ) );
    // The implicit interface implementation of Label is compiled as a sealed virtual method, hence
    // Final=True together with virtual.
    Assert.Contains( "Final=True C#.virtual=true UseQualifiedDataType=False ReturnTypeObject=Shortcut:String Name=get_Label",
                     Block( Reversed.Value, "Class Code=Circle" ) );
    Assert.Contains( "Operation Static=False Visibility=+ Final=False Stereotype=constructor ReturnType= Name=Square Code=Square InfluentObject=Class:Square Automatic=True",
                     Block( Reversed.Value, "Class Code=Square" ) );
  }

  [Fact]
  public void PropertiesAndFieldsBecomeAttributes()
  {
    string o = Reversed.Value, shape = Block( o, "Class Code=Shape" );
    Assert.Contains( "Attribute Code=Name Name=Name Stereotype=Property Visibility=- Derived=False UseQualifiedDataType=False DataTypeObject=Shortcut:String Frozen=C", shape );
    Assert.Contains( "Name=get_Name Code=get_Name Automatic=True InfluentObject=Attribute:Name Stereotype=Getter", shape );
    Assert.Contains( "Name=set_Name Code=set_Name Stereotype=Setter Automatic=True InfluentObject=Attribute:Name", shape );
    // The read-only int indexer is taken as Item, Frozen=R. The string indexer of the same name is
    // then reported as a duplicate, its types shown in two spellings.
    Assert.Contains( "Attribute Code=Item Name=Item Stereotype=Indexer Visibility=- Derived=True DataType=System.Int32 Frozen=R", shape );
    // The line ends at Code, so the skipped indexer's setter stays a plain operation with no
    // Setter stereotype.
    Assert.Contains( "ReturnType=void Name=set_Item Code=set_Item\n", shape );
    Assert.Contains( "*** propriété 'doublon' ignoré \"Item\" sur \"Sample.Shape\" (Int32 contre System.Int32)", o );
    // The static array field gives multiplicity * with the element type Shape as its classifier.
    Assert.Contains( "Attribute Code=All Name=All Visibility=+ Static=True Persistent=True Multiplicity=* UseQualifiedDataType=False DataTypeObject=Class:Shape", shape );
    Assert.Contains( "Attribute Code=Center Name=Center Visibility=+ Static=False Persistent=True DataType=Sample.Point", shape );
    Assert.DoesNotContain( "Code=_Name", o );
  }

  [Fact]
  public void EventsAndDelegatesBecomeOperations()
  {
    string o = Reversed.Value;
    Assert.Contains( "Operation Stereotype=event Code=Changed Name=Changed Visibility=+ C#.DelegateName=System.EventHandler", Block( o, "Class Code=Shape" ) );
    string delegates = Block( o, "Class Stereotype=delegate Code=delegate_class" );
    Assert.Contains( "ReturnType=void Name=Notify Code=Notify", delegates );
    Assert.Contains( "Code=aMessage", delegates );
    // All delegates go into one shared class, made only once.
    Assert.Equal( 1, Count( o, "Code=delegate_class" ) );
  }

  [Fact]
  public void AllReadsNonPublicTypes()
  {
    // Sample.Lost derives from a class whose assembly is missing: it is left out, and the other types are read.
    string o = Run( Root, "-all", SampleDll, "missing.dll" ), hidden = Block( o, "Class Code=Hidden" );
    // Options come before assembly names. missing.dll fails to load, and Lost is dropped while
    // Hidden is kept.
    Assert.DoesNotContain( "Lost", o );
    Assert.Contains( "... chargement impossible de l'assembly \"missing.dll\"", o );
    Assert.StartsWith( "Class Code=Hidden Name=Hidden Visibility=*\n", hidden.TrimStart() );
    Assert.Contains( "Name=Run", hidden );
  }

  [Fact]
  public void LibraryReadsTheFrameworkFromTheCurrentFolder()
  {
    // Depends on a Mono install at this folder: with no assembly named, -library reads the
    // framework found in the working folder.
    string o = Run( "/usr/lib/mono/4.5", "-library" );
    Assert.Contains( "... traitement de l'assembly \"System.dll\"", o );
    Assert.Contains( "System.XML.dll (System.Xml, Version=4.0.0.0", o );
    Assert.Contains( "Class Code=XmlDocument ", o );
  }

  [Fact]
  public void AMissingAssemblyIsReportedAndTheOthersGoOn()
  {
    string o = Run( Root, "missing.dll", SampleDll );
    // The failure line is followed directly by the next assembly, so one bad name does not stop
    // the run.
    Assert.Contains( "... chargement impossible de l'assembly \"missing.dll\"\n... traitement de l'assembly", o );
    Assert.Contains( "Class Code=Shape ", o );
  }

  [Fact]
  public void DebugPrintsExceptionsMetWhileReading()
  {
    Assert.Contains( "*** exception dans AddMethod(\"Int32 CompareTo(T)\")", Run( Root, "-debug", SampleDll ) );
    // The same failure on Box.CompareTo is silent without -debug.
    Assert.DoesNotContain( "*** exception", Reversed.Value );
  }
}
