using System;
using Galnelor.ValneLix.Domain;
using Xunit;

namespace GalnelorValneLix.Tests.Domain
{
    public class ParserTests
    {
        [Fact]
        public void ReplacesRegisteredCommandsAndLeavesUnknownOnes()
        {
            var parser = new Parser();
            parser.RegisterCommand("repeat", new Func<string, int, string>((text, count) => string.Concat(System.Linq.Enumerable.Repeat(text, count))));
            parser.RegisterCommand("tag", new Func<string>(() => "{{repeat:b:2}}"));

            Assert.Equal("x a:ba:b y", parser.ParseString(@"x {{repeat:a\:b:2}} y"));
            // A command's result is parsed again; unknown commands stay as they are.
            Assert.Equal("bb {{unknown:1}}", parser.ParseString("{{tag}} {{unknown:1}}"));
            Assert.Equal(string.Empty, parser.ParseString(null));
        }
    }
}
