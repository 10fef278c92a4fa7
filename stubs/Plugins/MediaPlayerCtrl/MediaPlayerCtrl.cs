// Stand-in for the MediaPlayerCtrl video plugin: holds the file name; a loaded movie is ready on the next Update, and a played one that does not loop ends at once.
using UnityEngine;

public class MediaPlayerCtrl : MonoBehaviour
{
	public delegate void VideoReady();
	public delegate void VideoEnd();
	public delegate void VideoError();

	public VideoReady OnReady;
	public VideoEnd OnEnd;
	public VideoError OnVideoError;
	public bool m_bLoop;

	string m_strFileName = string.Empty;
	bool m_bReadyPending;

	public void Load(string strFileName)
	{
		m_strFileName = strFileName;
		m_bReadyPending = true;
	}

	public void Play()
	{
		if (!m_bLoop && OnEnd != null)
			OnEnd();
	}

	void Update()
	{
		if (!m_bReadyPending)
			return;
		m_bReadyPending = false;
		if (OnReady != null)
			OnReady();
	}
}
