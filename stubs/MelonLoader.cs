// Stand-in for MelonLoader, the mod loader, which can't be had here: only what the mod, the example
// and the tests call. The example does the loader's part.
using System;
using System.IO;

namespace MelonLoader
{
    public abstract class MelonMod { }

    public static class Melon<T> where T : MelonMod
    {
        public static readonly Logger Logger = new(typeof(T).Name);
    }

    public class Logger
    {
        readonly string _name;

        public Logger(string name) => _name = name;

        public void Error(Exception e) => Console.WriteLine($"[{_name}] {e}");
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
            => (SystemType, Name) = (type, name);

        public Type SystemType { get; }
        public string Name { get; }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        // The loader keeps UserData under the game's folder; here the current folder stands for it.
        public static string UserDataDirectory => Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}
