using JalsaVio;
using Xunit;

namespace TalmeLix.Tests;

public class IniParserTests
{
    [Fact]
    public void Reads_values_as_the_callers_do()
    {
        IniParser.ini_profile = "; comment\n[talmelix]\nGroup = A,-,B \n[A]\n1.name=One\n1.name_zh=\n1.dltest=https://x.example/f?a=1&b=2\n[Public]\nKEY=1.1.1.1,2.2.2.2\n[A]\n2.name=Late\n#end_talmelix";

        Assert.Equal("A,-,B", IniParser.ini_load("talmelix", "Group"));
        Assert.Equal("One", IniParser.ini_load("A", "1.name"));
        // Everything after the first '=' is the value.
        Assert.Equal("https://x.example/f?a=1&b=2", IniParser.ini_load("A", "1.dltest"));
        Assert.Equal("1.1.1.1,2.2.2.2", IniParser.ini_load("public", "key"));
        // An empty value, a missing key or section all read as "".
        Assert.Equal("", IniParser.ini_load("A", "1.name_zh"));
        Assert.Equal("", IniParser.ini_load("A", "9.name"));
        Assert.Equal("", IniParser.ini_load("Nope", "1.name"));
        // The first section of a name wins; a later repeat is not read.
        Assert.Equal("", IniParser.ini_load("A", "2.name"));
    }
}
