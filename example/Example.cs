using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Plays the Unity editor's part for TargetClass: creates the component, fills its fields from the
/// command line, runs one of its context-menu commands and prints the result.
/// </summary>
class Example
{
    static float Parse(string text)
    {
        return float.Parse(text, CultureInfo.InvariantCulture);
    }

    static void Print(params float[] values)
    {
        Console.WriteLine(string.Join(" ", Array.ConvertAll(values, v => v.ToString(CultureInfo.InvariantCulture))));
    }

    static void Main(string[] args)
    {
        TargetClass target = new TargetClass();
        if (args[0] == "Serialize")
        {
            target.name = args[1];
            target.position = new Vector3(Parse(args[2]), Parse(args[3]), Parse(args[4]));
            target.rotation = new Quaternion(Parse(args[5]), Parse(args[6]), Parse(args[7]), Parse(args[8]));
            target.SerializeTest();
            Console.WriteLine(target.Encoded);
        }
        else if (args[0] == "Deserialize")
        {
            target.Encoded = args[1];
            target.DeserializeTest();
            Console.WriteLine(target.name);
            Print(target.position.x, target.position.y, target.position.z);
            Print(target.rotation.x, target.rotation.y, target.rotation.z, target.rotation.w);
        }
    }
}
