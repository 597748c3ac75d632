/*
 * Rewrites finished sentence blocks of a transcript while dictation continues, then joins their
 * results with a rewrite of the remaining tail once the final text arrives. StableTextArrived runs
 * under a lock and either starts up to six block rewrites or, while no block exists yet, at most
 * two fast rewrites of the whole text. FinalizeAsync stops further input and checks that the final
 * text still extends the consumed blocks. It drops held blocks whose boundary is unsafe, rewrites
 * the tail, merges the results and checks that the merged text preserves the literals and
 * mixed-language content of the raw text. A failed check cancels all work and returns null.
 */
using ValriNor.Providers;
namespace ValriNor.Core;
/// <summary>Speculates on cleanup while dictation is still mid-thought.
/// It only uses stable contiguous sentence blocks, and returns null so the caller
/// falls back to the original final route whenever anything diverges.</summary>
public sealed class EarlyCleanupCoordinator:IAsyncDisposable{
private sealed record Work(string Raw,Task<RewriteResult> Task,CancellationTokenSource Cancellation);
private readonly Settings settings;private readonly AppCategory category;
private readonly Func<string,bool,string?,CancellationToken,Task<RewriteResult>> runner;
private readonly CancellationToken parent;
/// <summary>
/// blocks holds accepted blocks in order. all holds every started piece of work, including replaced
/// speculations, so CancelWork and DisposeAsync reach each one.
/// </summary>
private readonly List<Work> blocks=new(),all=new();
private readonly object gate=new();
/// <summary>
/// prefix is the concatenated raw text of the accepted blocks, and every later stable text must
/// still begin with it.
/// </summary>
private string prefix="";private readonly string? precedingText;
private Work? speculation;int speculativeRuns;bool cancelled,diverged,finalized;
public EarlyCleanupCoordinator(Settings settings,AppCategory category,Func<string,bool,CancellationToken,Task<RewriteResult>> runner,CancellationToken parent):this(settings,category,(text,fast,_,token)=>runner(text,fast,token),parent){}
public EarlyCleanupCoordinator(Settings settings,AppCategory category,Func<string,bool,string?,CancellationToken,Task<RewriteResult>> runner,CancellationToken parent,string? precedingText=null){this.settings=settings;this.category=category;this.runner=runner;this.parent=parent;this.precedingText=precedingText;}
private Work Start(string text,bool fast)
{var source=CancellationTokenSource.CreateLinkedTokenSource(parent);
// Only the first piece of the dictation receives precedingText. The runner gets trimmed text while
// Raw keeps the original spacing, so prefix matching stays exact.
var work=new Work(text,runner(text.Trim(),fast,blocks.Count==0?precedingText:null,source.Token),source);
all.Add(work);return work;}
private bool Fast(string text)=>TextPipeline.FastPath(text,settings,category);
public void StableTextArrived(string text)
{lock(gate){if(cancelled||diverged||finalized||settings.Mode is not(RewriteMode.Full or RewriteMode.Light))return;
    var remainder=EarlyCleanupPlanner.Remainder(text,prefix);
    // Divergence is permanent: from here on, every later call returns at once and FinalizeAsync
    // gives null.
    if(remainder==null||(blocks.Count>0&&EarlyCleanupPlanner.MayCorrectEarlier(remainder))){diverged=true;CancelWork();return;}    
    if(blocks.Count<6)
    {var block=EarlyCleanupPlanner.NextBlock(remainder);
        // In Full mode, a block that would take the fast path is not rewritten early. Accepting a
        // block replaces any whole-text speculation.
        if(block!=null&&(settings.Mode==RewriteMode.Light||!Fast(block))){speculation?.Cancellation.Cancel();speculation=null;blocks.Add(Start(block,false));prefix+=block;return;}
    }
    if(blocks.Count>0)return;
    // A speculation whose raw text normalizes the same as the new text keeps running instead of
    // being restarted.
    if(speculation is not null){if(EarlyCleanupPlanner.Normalize(speculation.Raw)==EarlyCleanupPlanner.Normalize(text))return;speculation.Cancellation.Cancel();speculation=null;}
    if(speculativeRuns>=2||string.IsNullOrWhiteSpace(text)||TranscriptText.Characters(text)>1800||Fast(text))return;
    speculativeRuns++;speculation=Start(text,true);}}
private void CancelWork(){foreach(var work in all)work.Cancellation.Cancel();}
public void Cancel(){lock(gate){if(cancelled)return;cancelled=true;CancelWork();}}
public async Task<RewriteResult?> FinalizeAsync(string raw,CancellationToken token)
{using var registration=token.Register(Cancel);
Work[] usable;Work? speculation;string observed;
// Setting finalized makes later StableTextArrived calls return. The fields are copied so the rest
// can run outside the lock.
lock(gate){finalized=true;if(cancelled||diverged)return null;usable=blocks.ToArray();speculation=this.speculation;observed=prefix;}
if(usable.Length==0){if(speculation==null)return null;
if(EarlyCleanupPlanner.Normalize(speculation.Raw)!=EarlyCleanupPlanner.Normalize(raw)){speculation.Cancellation.Cancel();return null;}
try{var res=await speculation.Task.WaitAsync(token);return res.RequiresRecovery?null:res with{Note="Speculative cleanup; "+res.Note};}catch(Exception ex) when(ex is not OperationCanceledException||!token.IsCancellationRequested){return null;}}
speculation?.Cancellation.Cancel();
// A final text that would take the fast path makes all early work unnecessary.
if(Fast(raw)){Cancel();return null;}
var tail=EarlyCleanupPlanner.Remainder(raw,observed);if(tail==null){Cancel();return null;}
// A held block is included only when its own finalized boundary is safe.
var included=usable.ToList();
// With blocks "A. " and "B. " and the tail "c", dropping "B. " makes the tail "B. c" if that
// boundary is unsafe. The loop ends when the tail is blank.
while(included.Count>0&&tail.Trim().Length>0&&!EarlyCleanupPlanner.SafeBoundary(included[^1].Raw,tail))
{included[^1].Cancellation.Cancel();included.RemoveAt(included.Count-1);
tail=EarlyCleanupPlanner.Remainder(raw,string.Concat(included.Select(w=>w.Raw)));if(tail==null){Cancel();return null;}}
if(included.Count==0||EarlyCleanupPlanner.MayCorrectEarlier(tail)){Cancel();return null;}
Work? finalWork=null;
// The tail gets the fast flag when its last sentence is complete.
lock(gate){if(tail.Trim().Length>0)finalWork=Start(tail,EarlyCleanupPlanner.CompleteSentence(TextLayout.Sentences(tail).LastOrDefault()??tail));}
var results=new List<RewriteResult>();
// The 2.5-second limit applies only to held blocks. A timeout throws while the caller's token is
// still uncancelled, so the catch filter turns it into null.
using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);deadline.CancelAfter(TimeSpan.FromSeconds(2.5));
try{foreach(var work in included){var result=await work.Task.WaitAsync(deadline.Token);if(result.RequiresRecovery){Cancel();return null;}results.Add(result);}
var finalResult=finalWork==null?null:await finalWork.Task.WaitAsync(token);if(finalResult!=null)results.Add(finalResult);
token.ThrowIfCancellationRequested();
var normalized=results.Select(r=>r.Text.Trim()).Where(t=>t.Length>0).ToArray();
var merged=TranscriptText.Join(normalized);
// In Full mode outside chat and email, multi-line or long output is joined as paragraphs separated
// by blank lines.
if(settings.Mode==RewriteMode.Full&&category is not(AppCategory.Chat or AppCategory.Email)
    &&(normalized.Any(p=>p.Contains('\n'))||TextLayout.IsLong(merged)))
{
    merged=string.Join("\n\n",normalized);
}
else
{
    merged=TextSections.Join(
        results.Select(o=>o.Text).ToArray(),
        included.Select(b=>b.Raw)
                .Concat(finalWork==null?Array.Empty<string>():new[]{finalWork.Raw})
                .ToArray(),
        new HashSet<int>());
}
// The raw text with replacements and spoken addresses applied is the reference for both
// preservation checks.
var formatted=TextLiterals.FormatSpokenAddresses(TextReplacements.Apply(raw,settings.Replacements));
if(!TextLiterals.Preserved(formatted,merged)||!MixedLanguageGuard.Preserved(formatted,merged)){Cancel();return null;}
return new RewriteResult(merged,"Early cleanup; "+string.Join("; ",results.Select(o=>o.Note)),results.Any(o=>o.UsedModel),finalResult?.RequiresRecovery==true);}
catch(Exception ex) when(ex is not OperationCanceledException||!token.IsCancellationRequested){Cancel();return null;}}
public async ValueTask DisposeAsync()
{Cancel();Work[] work;lock(gate)work=all.ToArray();
// Exceptions are ignored because every task has already been cancelled. Each source is disposed
// only after its task ends.
foreach(var item in work){try{await item.Task;}catch(Exception){}item.Cancellation.Dispose();}
}}
