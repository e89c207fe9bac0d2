/*
 * Lets pointer input on a UI element drive a 3D preview: a left drag spins the subject around the
 * world Y axis, a right drag pans the camera, and the wheel zooms by changing orthographicSize.
 * The rig is switched on when a drag starts or a scroll arrives, and the camera is drawn by an
 * explicit Render call after each change. The rig is switched off when the drag ends or when the
 * scroll render is done. The button pressed at drag start is kept, so the whole drag stays in one
 * mode.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Antigravity.Personnage
{
    public class CharacterPreview3DInteraction : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        [SerializeField] private GameObject preview3DRig;
        [SerializeField] private Camera preview3DCamera;

        [Tooltip("Transform tournee par le drag gauche (Shadow44_Preview).")]
        [SerializeField] private Transform previewSubject;

        /// <summary>
        /// At 0.3, a 100-pixel drag turns the subject by 30 degrees.
        /// </summary>
        [SerializeField] private float rotateSpeed = 0.3f;   // deg per pixel
        /// <summary>
        /// At orthographicSize 2, the camera moves 0.006 units per pixel, so a 100-pixel drag moves
        /// it 0.6 units.
        /// </summary>
        [SerializeField] private float panSpeed = 0.003f;    // multiplied by orthographicSize
        /// <summary>
        /// One notch up at size 2 gives 1.85, and the result is clamped between minOrthoSize and
        /// maxOrthoSize.
        /// </summary>
        [SerializeField] private float zoomSpeed = 0.15f;    // orthographicSize per scroll notch
        [SerializeField] private float minOrthoSize = 0.5f;
        [SerializeField] private float maxOrthoSize = 3f;

        private bool _dragging;
        private PointerEventData.InputButton _dragButton;

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (preview3DCamera == null) return;
            _dragging = true;
            _dragButton = eventData.button;

            if (preview3DRig != null)
                preview3DRig.SetActive(true);
        }

        public void OnDrag(PointerEventData eventData)
        {
            // A drag that began without a camera was never flagged, so it is ignored until it
            // ends.
            if (!_dragging || preview3DCamera == null) return;

            if (_dragButton == PointerEventData.InputButton.Left)
            {
                // drag gauche: rotation du sujet seul
                if (previewSubject != null)
                    previewSubject.Rotate(0f, -eventData.delta.x * rotateSpeed, 0f, Space.World);
            }
            else if (_dragButton == PointerEventData.InputButton.Right)
            {
                // drag droit: panoramique de la camera
                Transform cam = preview3DCamera.transform;
                float scale = panSpeed * preview3DCamera.orthographicSize;
                // The camera moves opposite to the pointer, so the scene appears to follow the
                // cursor.
                cam.position -= cam.right * (eventData.delta.x * scale) + cam.up * (eventData.delta.y * scale);
            }

            preview3DCamera.Render();
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!_dragging) return;
            _dragging = false;

            if (preview3DCamera != null)
                preview3DCamera.Render();

            if (preview3DRig != null)
                preview3DRig.SetActive(false);
        }

        public void OnScroll(PointerEventData eventData)
        {
            if (preview3DCamera == null) return;

            // Scrolling up lowers the size, which zooms in.
            preview3DCamera.orthographicSize = Mathf.Clamp(
                preview3DCamera.orthographicSize - eventData.scrollDelta.y * zoomSpeed,
                minOrthoSize,
                maxOrthoSize);

            if (preview3DRig != null)
                preview3DRig.SetActive(true);

            preview3DCamera.Render();

            if (preview3DRig != null)
                preview3DRig.SetActive(false);
        }
    }
}
