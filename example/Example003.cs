// PLACEHOLDER (issue 2)
namespace Example
{
    public static class Example003
    {
        public static void Run() { }
    }
}
