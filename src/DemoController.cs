/*
 * Simulates a long-running operation. Start works only when idle and given a real operation, each
 * Tick while running adds one percent until 100 marks completion, and pause or cancel act only
 * while busy.
 */
using System;
namespace PriveDor {
 public sealed class DemoController {
  public DemoOperation Operation { get; private set; }
  public DemoState State { get; private set; }
  public int Progress { get; private set; }
  public bool Busy { get { return State==DemoState.Running||State==DemoState.Paused; } }
  public bool Start(DemoOperation operation){ if(Busy||operation==DemoOperation.None) return false; Operation=operation; Progress=0; State=DemoState.Running; return true; }
  public void Tick(){ if(State!=DemoState.Running)return; Progress=Math.Min(100,Progress+1); if(Progress==100)State=DemoState.Completed; }
  public void TogglePause(){ if(State==DemoState.Running)State=DemoState.Paused; else if(State==DemoState.Paused)State=DemoState.Running; }
  /// <summary>
  /// Cancel keeps Progress at its last value; a later Start resets it to zero.
  /// </summary>
  public void Cancel(){ if(Busy)State=DemoState.Cancelled; }
 }
}
