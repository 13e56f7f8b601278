/*
 * Holds two replaceable hooks, a resource loader and a type resolver. When a hook is not set, each
 * falls back to the Unity or .NET default and warns only in play mode.
 */
#define SA_DEV_LOG

using System;
using UnityEngine;

public class CSVAdapter
{
    public delegate Type GetTypeFunc(string typeName);
    public delegate UnityEngine.Object ResourceLoaderFunc(string fileName);

    static ResourceLoaderFunc m_ResourceLoaderFunc;
    static GetTypeFunc m_GetTypeFunc;

    public static void SetResourceLoaderFunc(ResourceLoaderFunc func)
    {
        m_ResourceLoaderFunc = func;
    }
    public static TextAsset ResourceLoader(string fileName)
    {
        if (m_ResourceLoaderFunc == null)
        {
            if (Application.isPlaying)
                Debug.LogWarning("CSVAdapter : Unlinked Resource loader!!!, call SetResourceLoaderFunc()");
            // The direct cast throws if the loaded asset is not a TextAsset. A missing asset gives
            // null, which Read treats as not found.
            return (TextAsset)Resources.Load(fileName);
        }

        return (TextAsset)m_ResourceLoaderFunc(fileName);
    }

    public static void SetGetTypeFunc(GetTypeFunc func)
    {
        m_GetTypeFunc = func;
    }

    public static Type GetType(string typeName)
    {
        if (m_GetTypeFunc == null)
        {
            if (Application.isPlaying)
                CSV.LogWarning("CSVAdapter : Unlinked GetTypeFunc, call SetGetTypeFunc()");
            // Type.GetType with a plain name only searches the calling assembly and the core
            // library.
            return Type.GetType(typeName);
        }
        else
        {
            return m_GetTypeFunc(typeName);
        }
    }
}
