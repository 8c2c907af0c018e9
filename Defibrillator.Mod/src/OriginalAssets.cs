/*
 * Builds the defibrillator's look and sounds procedurally at runtime. BuildModel hides the
 * prefab's own renderers, except those under a BatteryVisualLogic, and attaches a child root of
 * collider-less cubes and two sagging LineRenderer cables. Their materials come from the URP Lit
 * shader or the Standard shader, or else from copies of the first mesh renderer's material.
 * StartCharge and Shock synthesize mono 44.1 kHz clips on first use and cache them in static
 * fields.
 */
using System;
using UnityEngine;

namespace Defibrillator.Mod {
    internal static class OriginalAssets {
        /// <summary>
        /// The getters test these with Unity's bool check, so a destroyed clip is synthesized
        /// again.
        /// </summary>
        static AudioClip startCharge,shock;

        /// <summary>
        /// A 0.28 s rising tone, 44100 × 0.28 = 12348 samples.
        /// </summary>
        internal static AudioClip StartCharge
            => startCharge?startCharge:startCharge=Tone("Defibrillator charge",.28f,false);
        internal static AudioClip Shock
            => shock?shock:shock=Tone("Defibrillator discharge",.45f,true);

        internal static void BuildModel(GameObject prefab) {
            Material sourceMaterial=null;
            foreach(var renderer in prefab.GetComponentsInChildren<Renderer>(true)) {
                // Renderers of the battery indicator stay visible.
                if(renderer.GetComponentInParent<BatteryVisualLogic>()) continue;
                var filter=renderer.GetComponent<MeshFilter>();
                // Uses a C# null test, so the first renderer with a mesh supplies the template
                // even if later ones also qualify.
                if(filter&&filter.sharedMesh&&sourceMaterial is null) sourceMaterial=renderer.sharedMaterial;
                renderer.enabled=false;
            }
            var root=new GameObject("Original Industrial Defibrillator Model");
            root.layer=prefab.layer;root.transform.SetParent(prefab.transform,false);
            // The root is scaled by ModelScale, so every position and size below is in unscaled
            // model units.
            root.transform.localPosition=Vector3.zero;root.transform.localScale=Vector3.one*Core.DeviceGeometry.ModelScale;
            var orange=Material(new Color(.83f,.30f,.055f),sourceMaterial);
            var black=Material(new Color(.055f,.063f,.067f),sourceMaterial);
            var steel=Material(new Color(.58f,.63f,.65f),sourceMaterial);
            var screen=Material(new Color(.02f,.16f,.15f),sourceMaterial);
            var white=Material(new Color(.85f,.87f,.76f),sourceMaterial);
            var green=Material(new Color(.15f,.95f,.30f),sourceMaterial);
            Box(root.transform,"Casing",Vector3.zero,new Vector3(.48f,.28f,.21f),orange);
            Box(root.transform,"Lower bumper",new Vector3(0,-.14f,0),new Vector3(.51f,.035f,.24f),black);
            Box(root.transform,"Upper bumper",new Vector3(0,.14f,0),new Vector3(.51f,.035f,.24f),black);
            Box(root.transform,"Display",new Vector3(-.065f,.035f,-.113f),new Vector3(.24f,.12f,.012f),screen);
            Box(root.transform,"Cross horizontal",new Vector3(.15f,.035f,-.117f),new Vector3(.085f,.023f,.012f),white);
            Box(root.transform,"Cross vertical",new Vector3(.15f,.035f,-.119f),new Vector3(.023f,.085f,.012f),white);
            Box(root.transform,"Handle",new Vector3(0,.23f,0),new Vector3(.22f,.032f,.05f),black);
            // side -1 and +1 mirror the mount, paddle, grip and cable to both ends of the casing.
            foreach(float side in new[]{-1f,1f}) {
                Box(root.transform,"Handle mount",new Vector3(side*.11f,.19f,0),new Vector3(.025f,.08f,.05f),black);
                Box(root.transform,"Paddle plate",new Vector3(side*.30f,0,0),new Vector3(.10f,.16f,.06f),steel);
                Box(root.transform,"Paddle grip",new Vector3(side*.30f,0,-.055f),new Vector3(.045f,.11f,.055f),black);
                var cableObject=new GameObject("Paddle cable"){layer=prefab.layer};
                cableObject.transform.SetParent(root.transform,false);
                var cable=cableObject.AddComponent<LineRenderer>();
                cable.useWorldSpace=false;cable.sharedMaterial=black;cable.startWidth=cable.endWidth=.012f;cable.positionCount=12;
                // Twelve points with t from 0 to 1. x runs from 0.20 to 0.30 times side, and y
                // sags by sin(t·π)·0.15, deepest at the middle: at t=0.5, y = -0.08 - 0.15 =
                // -0.23.
                for(int index=0;index<12;index++){float t=index/11f;cable.SetPosition(index,new Vector3(side*Mathf.Lerp(.20f,.30f,t),-.08f-Mathf.Sin(t*Mathf.PI)*.15f,.07f));}
            }
            // Four cells at x = -0.16, -0.105, -0.05 and 0.005 in model units.
            for(int i=0;i<4;i++)
                Box(root.transform,"Cell "+i,new Vector3(-.16f+i*.055f,-.08f,-.12f),new Vector3(.037f,.025f,.012f),green);
        }

        static Material Material(Color color,Material template) {
            // Throws when neither shader exists and no template was found.
            var shader=Shader.Find("Universal Render Pipeline/Lit")??Shader.Find("Standard");
            Material material=shader?new Material(shader):template?new Material(template):null;
            if(!material) throw new InvalidOperationException("No supported model shader available.");
            material.name="Defibrillator original material";
            // Both colour properties are set because the Standard shader reads _Color and URP Lit
            // reads _BaseColor.
            if(material.HasProperty("_Color")) material.SetColor("_Color",color);
            if(material.HasProperty("_BaseColor")) material.SetColor("_BaseColor",color);
            return material;
        }

        static void Box(Transform parent,string name,Vector3 position,Vector3 scale,Material material) {
            var visual=GameObject.CreatePrimitive(PrimitiveType.Cube);
            // DestroyImmediate removes the collider at once, so the cube is purely visual.
            visual.name=name;UnityEngine.Object.DestroyImmediate(visual.GetComponent<Collider>());
            visual.transform.SetParent(parent,false);
            visual.transform.localPosition=position;visual.transform.localScale=scale;
            visual.GetComponent<Renderer>().sharedMaterial=material;
            visual.layer=parent.gameObject.layer;
        }

        /// <summary>
        /// The charge tone sweeps linearly from 600 to 2100 Hz. The discharge falls exponentially
        /// from 245 toward 65 Hz, about 66 Hz at the end, with added noise.
        /// </summary>
        static AudioClip Tone(string name,float duration,bool discharge) {
            int n=(int)(44100*duration);float[] samples=new float[n];uint seed=173;double phase=0;
            for(int i=0;i<n;i++){
                double t=i/44100d,p=t/duration,f=discharge?180*Math.Exp(-5*p)+65:600+p*1500;
                // Phase accumulates per sample, so the sweeping frequency stays continuous. A
                // linear congruential step drives the noise, which is mapped to the range -1 to 1.
                phase+=2*Math.PI*f/44100;seed=unchecked(seed*1664525+1013904223);double noise=(seed/4294967295d)*2-1;
                // An 8 ms linear attack, then decay by (1-p)^3 for the discharge or (1-p)^0.7 for
                // the charge.
                double envelope=Math.Min(1,t/0.008)*Math.Pow(1-p,discharge?3:0.7);
                samples[i]=(float)(envelope*(Math.Sin(phase)*0.45+(discharge?noise*0.3:0)));
            }
            AudioClip clip=AudioClip.Create(name,n,1,44100,false);clip.SetData(samples,0);return clip;
        }
    }
}
