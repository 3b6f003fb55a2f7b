// Stand-in for PlayMaker (HutongGames.PlayMaker): an FSM's name, owner, variables and events, and the actions the
// Mist room's FSM runs. The stand-in game (Game.cs) runs them in the room FSM's order.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    public sealed class FsmState
    {
        public string Name { get; }
        public FsmState(string name) { Name = name; }
    }

    public sealed class FsmEvent
    {
        public string Name { get; }
        public FsmEvent(string name) { Name = name; }
    }

    public abstract class NamedVariable
    {
        public string Name { get; set; }
    }

    public sealed class FsmInt : NamedVariable { public int Value { get; set; } }
    public sealed class FsmFloat : NamedVariable { public float Value { get; set; } }
    public sealed class FsmGameObject : NamedVariable { public GameObject Value { get; set; } }

    public sealed class FsmVariables
    {
        public FsmInt[] IntVariables { get; set; } = new FsmInt[0];
        public FsmFloat[] FloatVariables { get; set; } = new FsmFloat[0];
        public FsmInt FindFsmInt(string name) => IntVariables.FirstOrDefault(v => v.Name == name);
        public FsmFloat FindFsmFloat(string name) => FloatVariables.FirstOrDefault(v => v.Name == name);
    }

    public sealed class Fsm
    {
        public string Name { get; set; }
        public GameObject Owner { get; set; }
        public FsmVariables Variables { get; } = new FsmVariables();
        /// <summary>The event sent by the action that ran last, which picks the next state.</summary>
        public FsmEvent LastEvent { get; internal set; }
        /// <summary>
        /// This stub only records the event in LastEvent; PlayMaker's Fsm.Event sends the event to
        /// the FSM, which then takes the matching transition out of its active state.
        /// </summary>
        public void Event(FsmEvent fsmEvent) => LastEvent = fsmEvent;
    }

    public abstract class FsmStateAction
    {
        public Fsm Fsm { get; set; }
        public FsmState State { get; set; }
        public GameObject Owner => Fsm.Owner;
        public virtual void OnEnter() { }
    }
}

namespace HutongGames.PlayMaker.Actions
{
    public sealed class GameObjectIsNull : FsmStateAction
    {
        public FsmGameObject gameObject;
        public FsmEvent isNull;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoIsGameObjectNull()
        {
            // This stub sends nothing when the object exists; PlayMaker's GameObjectIsNull action
            // also has an isNotNull event that it sends in that case.
            if (!gameObject.Value) Fsm.Event(isNull);
        }
    }

    public sealed class MultiplyIntByFloat : FsmStateAction
    {
        public FsmInt intVariable;
        public FsmFloat multiplyBy;
        public FsmInt storeResult = new FsmInt();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoMultiply() => storeResult.Value = (int)(intVariable.Value * multiplyBy.Value);
    }

    /// <summary>Each call draws, with the scene-seeded random, a child not drawn before by this action.</summary>
    public sealed class GetRandomChildSceneSeed : FsmStateAction
    {
        readonly List<GameObject> taken = new List<GameObject>();
        public FsmGameObject gameObject;
        public FsmGameObject StoreResult = new FsmGameObject();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoGetRandomChild()
        {
            // The previous result, as the patches left it, is the one that was used.
            if (StoreResult.Value) taken.Add(StoreResult.Value);
            Transform parent = gameObject.Value.transform;
            GameObject[] free = parent.children.Select(t => t.gameObject)
                .Where(o => !taken.Contains(o)).ToArray();
            StoreResult.Value = free.Length == 0 ? null : free[GameManager.instance.SceneSeededRandom.Next(free.Length)];
        }
    }

    public sealed class ActivateAllChildren : FsmStateAction
    {
        public FsmGameObject gameObject;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            Transform parent = gameObject.Value.transform;
            foreach (Transform child in parent.children.ToArray())
                child.gameObject.SetActive(true);
        }
    }
}
