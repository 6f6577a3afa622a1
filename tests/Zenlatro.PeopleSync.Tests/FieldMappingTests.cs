/*
 * Checks Utility.FieldMapping against each mapping-key marker, with the "ak_" prefix.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Common.Enums;
using Zenlatro.PeopleSync.Core;
using Xunit;

namespace Zenlatro.PeopleSync.Tests;

public class FieldMappingTests
{
    [Fact]
    public void FieldsAreRenamedPrefixedAndDerivedAsTheMappingSays()
    {
        var source = new Dictionary<string, object>
        {
            { "id", "42" },
            { "department", "Sales" },
            { "objectType", "User" },
            { "skills", "[\"a\",\"b\"]" }
        };
        // A plain key renames a field. "+" keeps the prefixed copy ak_department. "~1033" sets the
        // literal value 1033. "#ak_skills" joins the JSON array in skills into "a,b" under
        // skillList.
        var mapping = new Dictionary<string, string>
        {
            { "id", "objectId" },
            { "+department", "department_keyword" },
            { "~1033", "aklanguageid" },
            { "#ak_skills", "skillList" }
        };

        // Fields in this list, here objectType, keep their names unprefixed.
        var mapped = Utility.FieldMapping(source, mapping, "ak_", new List<string> { "objectType" }, new PeopleDataKeyFields(FieldNameCase.Mixed));

        Assert.Equal("42", mapped["objectId"]);
        Assert.Equal("Sales", mapped["ak_department"]);
        Assert.False(mapped.ContainsKey("department_keyword")); // '+' copies a name as mapped, not as prefixed
        Assert.Equal("User", mapped["objectType"]);
        Assert.Equal("1033", mapped["aklanguageid"]);
        Assert.Equal("a,b", mapped["skillList"]);
        Assert.False(mapped.ContainsKey("ak_skills"));
    }
}
