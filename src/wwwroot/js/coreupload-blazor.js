/*
 * ES module imported by the CoreUploader component: loads coreupload.js once and relays the
 * uploader's events to the component's [JSInvokable] methods.
 */
const scriptUrl = new URL('./coreupload.js', import.meta.url).href;
let loading = null;

function loadRuntime() {
    if (window.CoreUpload) return Promise.resolve();
    return loading ??= new Promise((resolve, reject) => {
        const script = document.createElement('script');
        script.src = scriptUrl;
        script.onload = resolve;
        script.onerror = () => reject(new Error('Could not load ' + scriptUrl));
        document.head.appendChild(script);
    });
}

export async function create(element, options, dotNetRef) {
    await loadRuntime();
    // The component may already be gone when a late event arrives; such calls are dropped.
    const relay = method => arg => dotNetRef.invokeMethodAsync(method, arg).catch(() => { });
    return window.CoreUpload.create(element, Object.assign({}, options, {
        onFileAdded: relay('OnFileAddedAsync'),
        onProgress: relay('OnProgressAsync'),
        onTaskComplete: relay('OnTaskCompleteAsync'),
        onQueueComplete: relay('OnQueueCompleteAsync'),
        onError: relay('OnErrorAsync'),
        onInstantUpload: relay('OnInstantUploadAsync')
    }));
}
