// Test data: a tiny library for ReverseApp to read.
using System;

namespace Sample
{
  public interface IShape { double Area(); }
  public interface INamed : IShape { string Label { get; } }

  public abstract class Shape : IShape
  {
    /// <summary>
    /// Static array of the class itself, read as a multiplicity-* attribute.
    /// </summary>
    public static Shape[] All;
    public Point Center;
    /// <summary>
    /// Public, yet the tests expect no attribute for it.
    /// </summary>
    public string _Name;
    public string Name { get { return _Name; } set { _Name = value; } }
    public int this[int aIndex] { get { return aIndex; } }
    /// <summary>
    /// Shares the name Item with the indexer above, so it is reported as a duplicate.
    /// </summary>
    public int this[string aKey] { get { return 0; } set { } }
    public event EventHandler Changed;
    public abstract double Area();
    public virtual string Describe( out int aCount, ref string aText, int[] aValues ) { aCount = 0; return aText; }
    public static int Count() { return 0; }
    protected void OnChanged() { Changed( this, EventArgs.Empty ); }
  }

  public sealed class Square : Shape
  {
    public Square( double aSide ) { }
    public override double Area() { return 1; }
  }

  /// <summary>
  /// Implements an interface over its own open parameter.
  /// </summary>
  public class Box<T> : IComparable<T>
  {
    public int CompareTo( T anOther ) { return 0; }
    public U Echo<U>( U aValue ) { return aValue; }
  }

  /// <summary>
  /// Neither this struct nor the enum below may appear in the model.
  /// </summary>
  public struct Point { public int X; }
  public enum Color { Red }
  internal class Hidden { public void Run() { } }
  /// <summary>
  /// Its base lives in an assembly that the -all test does not load.
  /// </summary>
  internal class Lost : Missing.Base { }
  public delegate void Notify( string aMessage );
}

namespace Sample.Extra
{
  /// <summary>
  /// A second namespace, so its links to Shape and INamed go through shortcuts.
  /// </summary>
  public class Circle : Sample.Shape, Sample.INamed
  {
    public string Label { get { return "circle"; } }
    public override double Area() { return 3; }
  }
}
