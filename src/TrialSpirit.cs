/*
 * Declares TrialSpirit, an empty MonoBehaviour with no behaviour of its own.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Allfather
                {
    public class TrialSpirit : MonoBehaviour { }
}
