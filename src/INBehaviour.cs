using UnityEngine;

/// <summary>
/// 挂在载具上的模组模块的基类；<see cref="INContraption.GetBehaviours" /> 列出它们。
/// </summary>
public abstract class INBehaviour : MonoBehaviour
{
}
