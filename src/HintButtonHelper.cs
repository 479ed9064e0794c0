/*
 * Stores three public flags and one transform; no behaviour.
 */
using UnityEngine;

public class HintButtonHelper : MonoBehaviour
{
  public bool isScoreSet;
  public bool isTimerSet;
  public bool isTimerRunning;
  public Transform hlTrf;
}
