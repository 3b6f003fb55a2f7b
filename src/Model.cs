using Newtonsoft.Json;
using System;
using UnityEngine;
using UObject = UnityEngine.Object;

namespace MistPractice {
    public enum PickMode { Native, Fixed, Count }
    public enum InterfaceLanguage { Auto, English, SimplifiedChinese }
}
