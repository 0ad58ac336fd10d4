/*
 * Runs hand-written checks on the core scope and representation rules, failing with an exception
 * on the first mismatch. Decisions built with a pending or unapproved approximate action are
 * checked against IsResolved and Commit. A small local Assert class supplies value comparison and
 * expected-exception capture.
 */
using System; using System.Globalization; using System.Text.Json; using SolraZo.Core;
static class RepresentationSessionTest {
 public static void Run() {
  Assert.Equal(ScopeRules.Default(false,false,"Pool Table Real","Pool Table Real"),ScopeChoice.Exclude);
  // Each call builds a fresh issue for element 1 with reason Corrupt and a six-value zero array,
  // so only the scope choice, action and approval flag differ between cases.
  static RepresentationDecision Decision(ScopeChoice c,RepresentationAction a,bool approved=false){var issue=new RepresentationIssue(1,"Generic Models","Wall Folder","Wall Type","Broken","Face",new double[6],RepresentationReason.Corrupt,true);return new RepresentationDecision(issue,a,c,null!,null!,approved);}
  var review=Decision(ScopeChoice.Review,RepresentationAction.Pending);
  Assert.Equal(SolraZo.Core.RepresentationSession.IsResolved(review),false);
  Assert.Equal(Assert.Throws<ArgumentException>(()=>new RepresentationSession(new PrintProfile{Scale=128}).Commit(new[]{review})).Message,"Resolve and approve every representation issue before continuing.");
  var proposed=Decision(ScopeChoice.Include,RepresentationAction.ReviewApproximateReplacements);
  Assert.Equal(SolraZo.Core.RepresentationSession.IsResolved(proposed),false);
  Assert.Equal(Assert.Throws<ArgumentException>(()=>new RepresentationSession(new PrintProfile{Scale=128}).Commit(new[]{proposed})).Message,"Resolve and approve every representation issue before continuing.");
  }
}
static class Assert {public static void Equal(object a,object b){if(!Equals(a,b))throw new Exception($"{a} != {b}");}public static void Equal(long a,long b){if(a!=b)throw new Exception($"{a} != {b}");}public static void Equal(bool a,bool b){if(a!=b)throw new Exception($"{a} != {b}");}
/// <summary>
/// Returns the caught exception so the caller can compare its message; if f finishes without
/// throwing, a plain Exception naming T is thrown instead.
/// </summary>
public static T Throws<T>(Action f)where T:Exception{try{f();throw new Exception(typeof(T)+" not thrown");}catch(T e){return e;}}}
