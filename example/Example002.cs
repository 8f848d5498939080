// PLACEHOLDER (issue 4)
namespace Example
{
    public static class Example002
    {
        public static void Run() { }
    }
}
