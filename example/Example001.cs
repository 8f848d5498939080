// PLACEHOLDER (issue 2)
namespace Example
{
    public static class Example001
    {
        public static void Run() { }
    }
}
