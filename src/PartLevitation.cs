/*
 * Pushes the part upward every physics step, using enclosedForce instead of force while the part
 * is enclosed into another.
 */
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
		if (rigidbody != null)
		{
			float lift = ((part.enclosedInto != null) ? enclosedForce : force);
			rigidbody.AddForce(Vector3.up * lift, ForceMode.Force);
		}
	}
}
