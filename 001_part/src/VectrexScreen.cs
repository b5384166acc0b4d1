using UnityEngine;

/// <summary>
/// Prende la scena di linee dalla VectorCamera (RT HDR, spazio schermo) e simula
/// il decadimento del fosforo:
///   accumulo = max(accumulo * exp(-dt/tau), vettori_correnti)
/// Eseguito in LateUpdate. L'accumulo e' in spazio schermo, quindi fermo da' scie
/// perfette e mentre la camera si muove si ottiene il tipico ghosting.
/// </summary>
public class VectrexScreen : MonoBehaviour
{
    [Header("Riferimenti")]
    public Camera vectorCamera;
    public Renderer screenRenderer;
    [Tooltip("Hidden/Vectrex/Accumulate. Va referenziato qui (lo fa il builder): " +
             "con il solo Shader.Find a runtime la build lo stripperebbe.")]
    public Shader accumulateShader;

    [Header("Persistenza fosfori")]
    [Tooltip("0 = nessuna scia, 1 = scie lunghe. ATTENZIONE: e' un effetto in " +
             "spazio schermo — con camera 3D in movimento crea ghosting, " +
             "tenerla ~0 nelle scene 3D.")]
    [Range(0f, 1f)]
    public float persistence = 0.5f;
    /// <summary>
    /// Not serialized, so it always starts at -1 and only code can set it.
    /// </summary>
    [System.NonSerialized]
    public float tauOverride = -1f;
    [Header("Qualita'")]
    [Tooltip("MSAA della RT dei vettori: leviga le linee sottili (essenziale in 3D). " +
             "1, 2, 4 o 8.")]
    public int antiAliasing = 4;

    [Header("Risoluzione interna (lo schermo Vectrex era 3:4 verticale)")]
    public int width = 768;
    public int height = 1024;

    // Aberrazione cromatica da scatto, azzerata in OnEnable.
    public static Vector3 ImpactAberration;

    static readonly int MainTexId = Shader.PropertyToID("_MainTex");
    static readonly int PrevTexId = Shader.PropertyToID("_PrevTex");
    static readonly int DecayId = Shader.PropertyToID("_Decay");
    static readonly int AberrationId = Shader.PropertyToID("_Aberration");

    RenderTexture _rtVectors;     // vettori del frame corrente
    RenderTexture _rtAccumA;      // buffer di accumulo, ping-pong
    RenderTexture _rtAccumB;
    Material _accumMat;
    MaterialPropertyBlock _mpb;
    bool _flip;

    void OnEnable()
    {
        // Static field, so the previous value would survive between enables without this reset.
        ImpactAberration = Vector3.zero;
        var shader = accumulateShader != null
            ? accumulateShader
            : Shader.Find("Hidden/Vectrex/Accumulate");
        if (shader == null)
        {
            Debug.LogError("VectrexScreen: shader Hidden/Vectrex/Accumulate non trovato. " +
                           "Assegna il campo accumulateShader (rigenera la scena dal menu Tools/VectrexFX).");
            enabled = false;
            return;
        }
        _accumMat = new Material(shader);
        _mpb = new MaterialPropertyBlock();

        _rtVectors = NewRT(false);
        _rtAccumA = NewRT(true);
        _rtAccumB = NewRT(true);

        // The camera writes into the vector texture from now on; OnDisable gives it back its
        // normal target.
        if (vectorCamera != null)
        {
            vectorCamera.targetTexture = _rtVectors;
            vectorCamera.clearFlags = CameraClearFlags.SolidColor;
            vectorCamera.backgroundColor = Color.black;
        }
    }

    void OnDisable()
    {
        if (vectorCamera != null)
        {
            vectorCamera.targetTexture = null;
        }
        Release(ref _rtVectors);
        Release(ref _rtAccumA);
        Release(ref _rtAccumB);
        if (_accumMat != null)
        {
            DestroyImmediate(_accumMat);
        }
    }

    void LateUpdate()
    {
        if (_accumMat == null || _rtVectors == null)
        {
            return; // non inizializzato: niente blit (no schermo nero/rotto)
        }

        // Each frame reads last frame's accumulation and writes the other buffer, so a blit never
        // samples the texture it is writing to.
        RenderTexture prev = _flip ? _rtAccumA : _rtAccumB;
        RenderTexture curr = _flip ? _rtAccumB : _rtAccumA;
        _flip = !_flip;

        // A positive tauOverride replaces the whole persistence curve, including both global
        // scales; zero or negative falls back to it. Example: persistence 0.5 with both scales at
        // 1 gives tau about 0.227 s.
        float tau = tauOverride > 0f
            ? tauOverride
            : Mathf.Lerp(0.004f, 0.45f, persistence) * GameSettings.DecayTauScale
              * TrackFX.PersistenceScale;
        // Esponente esplicito: il decadimento non dipende dal timeScale / Ralenti
        float decay = Mathf.Exp(-Time.unscaledDeltaTime / tau);
        _accumMat.SetFloat(DecayId, decay);
        _accumMat.SetTexture(PrevTexId, prev);
        // The shader receives the decay factor and the previous buffer and combines them with the
        // current vectors, so the result holds the brighter of faded history and new lines.
        Graphics.Blit(_rtVectors, curr, _accumMat);

        if (screenRenderer != null)
        {
            // Reading the block first keeps any other properties already set on the renderer.
            screenRenderer.GetPropertyBlock(_mpb);
            _mpb.SetTexture(MainTexId, curr);
            // Durante le cinematiche a campo pieno l'aberrazione resta spenta.
            bool scene = TitleCinematic.Covering || HangarFlyby.Covering
                         || DuelCinematic.Covering;
            _mpb.SetVector(AberrationId,
                (Vector4)(scene ? Vector3.zero : ImpactAberration));
            screenRenderer.SetPropertyBlock(_mpb);
        }
    }

    /// <summary>
    /// Accumulation buffers get mipmaps and no depth; the vector target gets a 24-bit depth buffer
    /// and MSAA instead.
    /// </summary>
    RenderTexture NewRT(bool mips)
    {
        // Formato half float: niente clamp LDR (i picchi di luminanza sono il look).
        var rt = new RenderTexture(width, height, mips ? 0 : 24, RenderTextureFormat.ARGBHalf)
        {
            useMipMap = mips,
            autoGenerateMips = mips,
        };
        rt.filterMode = mips ? FilterMode.Trilinear : FilterMode.Bilinear;
        rt.name = mips ? "VectrexAccum" : "VectrexVectors";
        // Unity accepts only 1, 2, 4 or 8 samples here; the clamp bounds the range but does not
        // round values such as 3.
        rt.antiAliasing = mips ? 1 : Mathf.Clamp(antiAliasing, 1, 8);
        rt.Create();
        return rt;
    }

    static void Release(ref RenderTexture rt)
    {
        if (rt == null)
        {
            return;
        }
        rt.Release();
        DestroyImmediate(rt);
        // Nulling through ref lets LateUpdate's null check skip work after a disable.
        rt = null;
    }
}
