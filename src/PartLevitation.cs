using UnityEngine;

public class PartLevitation : WPFMonoBehaviour
{
	[SerializeField]
	private float force;

	[SerializeField]
	private float enclosedForce;

	private BasePart part;

	private void Awake()
	{
		part = GetComponent<BasePart>();
	}

	private void FixedUpdate()
	{
		if ((Object)rigidbody != (Object)null)
		{
			// enclosedForce applies while the part is enclosed, force otherwise, every physics
			// step.
			float num = (((Object)part.enclosedInto != (Object)null) ? enclosedForce : force);
			rigidbody.AddForce(Vector3.up * num, ForceMode.Force);
		}
	}
}
