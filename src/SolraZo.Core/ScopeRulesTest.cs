/*
 * Checks that a non-architectural, non-generic element defaults to Exclude.
 */
using SolraZo.Core;
static class ScopeRulesTest {
    public static void Run() => Assert.Equal(ScopeRules.Default(architectural:false,generic:false,"Pool Table Real","Pool Table Real"),ScopeChoice.Exclude);
}
