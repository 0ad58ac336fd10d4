using SolraZo.Core;
using Xunit;

namespace SolraZo.Tests;

/// <summary>Job: deciding which model elements print (ScopeRules.Default).</summary>
public class ScopeRulesTests
{
    [Fact]
    public void Default_excludes_a_non_architectural_non_generic_element_whatever_its_name()
    {
        Assert.Equal(ScopeChoice.Exclude, ScopeRules.Default(false, false, "Wall", "Exterior wall"));
    }
}
