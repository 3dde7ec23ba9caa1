// Stand-in for the game's Zorro framework classes (singletons, Optionable, settings, modal): plain state; see README.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Zorro.Core
{
    /// <summary>Scene singleton: the component of type T that exists (cached until destroyed).</summary>
    public partial class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T s_instance;
        public static T Instance => s_instance != null ? s_instance : (s_instance = UnityEngine.Object.FindAnyObjectByType<T>());
    }

    /// <summary>Singleton made from the resource prefab named after T when none exists yet.</summary>
    public partial class RetrievableResourceSingleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T s_instance;

        public static T GetInstanceWithoutCreating() =>
            s_instance != null ? s_instance : (s_instance = UnityEngine.Object.FindAnyObjectByType<T>());

        public static T Instance
        {
            get
            {
                T found = GetInstanceWithoutCreating();
                if (found != null) return found;
                GameObject prefab = Resources.Load<GameObject>(typeof(T).Name);
                GameObject made = prefab != null ? UnityEngine.Object.Instantiate(prefab) : new GameObject(typeof(T).Name);
                s_instance = made.GetComponent<T>() ?? made.AddComponent<T>();
                UnityEngine.Object.DontDestroyOnLoad(made);
                return s_instance;
            }
        }
    }

    /// <summary>Asset singleton: the resource asset named after T, else a fresh instance.</summary>
    public partial class SingletonAsset<T> : ScriptableObject where T : ScriptableObject
    {
        private static T s_instance;
        public static T Instance => s_instance != null ? s_instance
            : (s_instance = Resources.Load<T>(typeof(T).Name) ?? ScriptableObject.CreateInstance<T>());
    }

    public partial struct Optionable<T>
    {
        private readonly bool some;
        private readonly T value;
        private Optionable(T value) { some = true; this.value = value; }
        public bool IsSome => some;
        public bool IsNone => !some;
        public T Value => value;
        public static Optionable<T> None => default;
        public static Optionable<T> Some(T value) => new Optionable<T>(value);
        public override string ToString() => some ? "Some(" + value + ")" : "None";
    }
}

namespace Zorro.Settings
{
    public abstract partial class Setting { }

    public partial class EnumSetting<T> : Setting where T : struct, Enum
    {
        public T Value { get; protected set; }
        public void SetValue(T value) => Value = value;
    }

    /// <summary>Holds one instance of each setting type, made on first request.</summary>
    public partial class SettingsHandler
    {
        private readonly List<Setting> settings = new List<Setting>();

        public T GetSetting<T>() where T : Setting, new()
        {
            foreach (Setting setting in settings) if (setting is T found) return found;
            T made = new T();
            settings.Add(made);
            return made;
        }
    }
}

namespace Zorro.UI.Modal
{
    public abstract partial class HeaderModalOption { }
    public abstract partial class ModalContentOption { }

    public partial class DefaultHeaderModalOption : HeaderModalOption
    {
        public string title, body;
        public DefaultHeaderModalOption(string title, string body) { this.title = title; this.body = body; }
    }

    public partial class ModalButtonsOption : ModalContentOption
    {
        public partial class Option
        {
            public string text;
            public Action onClicked;
            public Option(string text, Action onClicked = null) { this.text = text; this.onClicked = onClicked; }
        }

        public Option[] options;
        public ModalButtonsOption(params Option[] options) { this.options = options; }
    }

    /// <summary>One open modal at a time: a root object with a labelled button per option; a click closes it, then runs the option.</summary>
    public static partial class Modal
    {
        private static GameObject s_root;
        private static Action s_onClosed;

        public static bool IsOpen => s_root != null;

        public static void OpenModal(HeaderModalOption header, ModalContentOption content, Action onClosed = null)
        {
            CloseModal();
            s_root = new GameObject("Modal");
            s_onClosed = onClosed;
            if (content is not ModalButtonsOption buttons) return;
            foreach (ModalButtonsOption.Option option in buttons.options)
            {
                var node = new GameObject(option.text);
                node.transform.SetParent(s_root.transform, false);
                var label = new GameObject("Text").AddComponent<TextMeshProUGUI>();
                label.transform.SetParent(node.transform, false);
                label.text = option.text;
                ModalButtonsOption.Option chosen = option;
                node.AddComponent<Button>().onClick.AddListener(() => { CloseModal(); chosen.onClicked?.Invoke(); });
            }
        }

        public static void CloseModal()
        {
            if (s_root == null) return;
            UnityEngine.Object.Destroy(s_root);
            s_root = null;
            Action closed = s_onClosed;
            s_onClosed = null;
            closed?.Invoke();
        }
    }
}
