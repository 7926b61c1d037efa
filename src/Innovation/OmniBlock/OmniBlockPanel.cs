/*
 * Reports whether a screen point is over the command-block panel, and answers false for every
 * point.
 */
using UnityEngine;

namespace Innovation.OmniBlock
{
    // 命令方块面板：这份代码里没有搭建面板，屏幕上不会出现它。
    public static class OmniBlockPanel
    {
        /// <summary>指针是否落在面板上；面板不在屏幕上时任何位置都不算。</summary>
        public static bool IsPointerOnPanel(Vector3 screenPosition)
        {
            return false;
        }
    }
}
