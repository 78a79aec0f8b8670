using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Photon.Pun;
using UnityEngine.Networking;
using Photon.Realtime;
using Zorro.Core;
using Animator = UnityEngine.Animator;
using Debug = UnityEngine.Debug;
using Input = UnityEngine.Input;

namespace PeakClassMod.Utils
{
}
