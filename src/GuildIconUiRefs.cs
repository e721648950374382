/*
 * Holds scene references to a UI element's RectTransform and Image.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TameGuildWars;

public sealed class GuildIconUiRefs : MonoBehaviour
{
	public RectTransform RectTransform;

	public Image Image;
}
