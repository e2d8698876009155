/*
 * Counts frame time on its GameObject, runs Effect once through QuarezoVfx.Safely after Delay,
 * then destroys the object.
 */
using System;
using UnityEngine;
using Object=UnityEngine.Object;
namespace Wish.Quarezo {
 public sealed class QuarezoNativeDelayedEffect:MonoBehaviour {
  internal float Delay;internal Action Effect;float age;
  void Update(){age+=Time.deltaTime;if(age<Delay)return;QuarezoVfx.Safely(()=>Effect?.Invoke());Object.Destroy(gameObject);}
 }
}
